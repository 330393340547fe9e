// Stand-in for Unity: UnityEngine.Object (null comparison for destroyed objects, Instantiate, Destroy, Find*).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId = 1;
        internal static readonly List<Object> s_live = new List<Object>();

        private readonly int m_instanceId;
        private string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = s_nextId++;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;
        public HideFlags hideFlags { get; set; }

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override int GetHashCode() => m_instanceId;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)ObjectCloner.MemberwiseCopy(original);
                ObjectCloner.CopyFields(original, copy, new Dictionary<Object, Object>(), typeof(Object));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = ObjectCloner.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (placed) { clone.transform.position = position; clone.transform.rotation = rotation; }
            ObjectCloner.FinishClone(clone, map);
            clone.RefreshActivation();
            return original is GameObject ? clone : map[original];
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            // As in Unity, the object goes after this frame's Updates, so code later in the same
            // frame (a death postfix, say) still sees it.
            StandInLoop.Schedule(Time.time + t, () => DestroyNow(obj));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        private static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform tr) tr.gameObject.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// This does nothing in this stub. Unity moves the object's root GameObject into a scene
        /// that is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----
        internal static IEnumerable<Object> LiveOf(Type type, bool includeInactive)
        {
            foreach (var o in s_live.ToArray())
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (((o is Component hc ? hc.gameObject.hideFlags | o.hideFlags : o.hideFlags) & HideFlags.DontSave) != 0) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => LiveOf(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => LiveOf(type, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => LiveOf(typeof(T), false).Cast<T>().FirstOrDefault();
    }

    internal static class ObjectCloner
    {
        internal static object MemberwiseCopy(object o)
        {
            var m = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            var copy = (Object)m.Invoke(o, null);
            typeof(Object).GetField("m_instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, NextId());
            Object.s_live.Add(copy);
            return copy;
        }

        private static int NextId()
        {
            var f = typeof(Object).GetField("s_nextId", BindingFlags.Static | BindingFlags.NonPublic);
            int id = (int)f.GetValue(null);
            f.SetValue(null, id + 1);
            return id;
        }

        // Pass 1: build the tree with components, no fields copied yet (so references inside the tree can be remapped).
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.m_suspendActivation = true;
            go.SetActiveRaw(src.activeSelf);
            go.tag = src.tag;
            go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocalFrom(src.transform);
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = go.AddComponentRaw(c.GetType());
                map[c] = cc;
            }
            foreach (Transform child in src.transform.m_children.ToArray())
            {
                if (child.gameObject.m_destroyed) continue;
                var cg = CloneTree(child.gameObject, map);
                cg.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        // Pass 2: copy serialisable fields, then let the tree activate.
        internal static void FinishClone(GameObject root, Dictionary<Object, Object> map)
        {
            foreach (var kv in map)
            {
                if (kv.Key is Component sc && !(sc is Transform))
                    CopyFields(sc, kv.Value, map, typeof(Component));
                if (kv.Value is Component comp && kv.Key is Behaviour sb && comp is Behaviour db) db.SetEnabledRaw(sb.enabled);
            }
            foreach (var kv in map)
                if (kv.Value is GameObject g) g.m_suspendActivation = false;
        }

        private static bool IsSerialisedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), false);
        }

        // Engine types (this stand-in's own UnityEngine classes) copy all their state; user classes only
        // their serialised fields, as Unity does.
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Component) || t == typeof(Object)) continue;
                bool engine = t.Assembly == typeof(Object).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (engine) f.SetValue(dst, EngineCopy(f.GetValue(src), map));
                    else if (IsSerialisedField(f)) { var c = DeepCopy(f.GetValue(src), map, 0); if (c != Skip) f.SetValue(dst, c); }
                }
            }
        }

        private static object EngineCopy(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate) return v;
            if (t.IsArray)
            {
                var a = (Array)((Array)v).Clone();
                for (int i = 0; i < a.Length; i++) if (a.GetValue(i) is Object e && map.TryGetValue(e, out var m)) a.SetValue(m, i);
                return a;
            }
            if (v is IEnumerable)
            {
                var ctor = t.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsAssignableFrom(t));
                if (ctor != null) return ctor.Invoke(new[] { v });
            }
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType) f.SetValue(copy, f.IsDefined(typeof(NonSerializedAttribute), false) ? null : EngineCopy(f.GetValue(v), map));
            return copy;
        }

        private static readonly object Skip = new object();

        // Unity's serialiser: Unity objects by reference (remapped inside the copied tree), arrays, lists and
        // plain classes copied deep; other collections and delegates are not serialised (the clone keeps its own).
        private static object DeepCopy(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            var t = v.GetType();
            // Past depth 10, the value is handed over by reference, so the clone and the source
            // share it. Unity's serialiser stops at ten nesting levels and copies nothing deeper.
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || depth > 10) return v;
            if (t.IsArray)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = DeepCopy(a.GetValue(i), map, depth + 1); if (e != Skip) na.SetValue(e, i); }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) { var c = DeepCopy(e, map, depth + 1); nl.Add(c == Skip ? null : c); }
                return nl;
            }
            if (v is Delegate || v is IEnumerable || t.IsAbstract) return Skip;
            // Any concrete class that reaches here is copied, whether or not it is marked
            // [Serializable]. Unity's serialiser skips fields whose class lacks [Serializable], so
            // there the clone would keep its own value.
            object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : FormatterServices.GetUninitializedObject(t);
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialisedField(f)) continue;
                    var c = DeepCopy(f.GetValue(v), map, depth + 1);
                    if (c != Skip) f.SetValue(n, c);
                }
            return n;
        }
    }
}
