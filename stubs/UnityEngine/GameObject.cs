// Stand-in for Unity: UnityEngine.GameObject (components, children via Transform, activation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps components in a list that starts with the Transform, and runs Behaviour activation
    /// through RefreshState whenever the active state changes along the hierarchy; lookups skip
    /// destroyed components and walk copies of the lists.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;
        internal bool m_suspendActivation;
        private Transform m_transform;

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, components.Any(t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Always the default Scene here, where Unity returns the scene that holds the object.
        /// </summary>
        public SceneManagement.Scene scene => default;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshActivation();
        }

        internal void SetActiveRaw(bool value) => m_activeSelf = value;

        // Awake/OnEnable for behaviours that became active, OnDisable for those that stopped being so.
        internal void RefreshActivation()
        {
            if (m_destroyed || m_suspendActivation) return;
            bool active = activeInHierarchy;
            foreach (var c in m_components.ToArray())
                if (c is Behaviour b && !b.m_destroyed) b.RefreshState(active);
            foreach (var child in m_transform.m_children.ToArray())
                child.gameObject.RefreshActivation();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // A GameObject has one transform: adding a RectTransform turns the Transform into one.
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = AddComponentRaw(componentType);
            if (c is Behaviour b) b.RefreshState(activeInHierarchy && !m_suspendActivation);
            return c;
        }

        private void ReplaceTransform(Transform t)
        {
            var old = m_transform;
            t.m_gameObject = this;
            t.CopyLocalFrom(old);
            int index = old.GetSiblingIndex();
            var parent = old.parent;
            old.SetParentRaw(null);
            t.SetParentRaw(parent);
            t.SetSiblingIndex(index);
            foreach (var child in old.m_children.ToArray()) child.SetParentRaw(t);
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            old.MarkDestroyed();
        }

        internal Component AddComponentRaw(Type componentType)
        {
            if (componentType.IsAbstract) throw new ArgumentException("Cannot add abstract component " + componentType);
            if (componentType == typeof(RectTransform)) return m_transform as RectTransform ?? SwapToRectTransform();
            Component.s_pendingOwner = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_pendingOwner = null; }
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        // Adding a RectTransform replaces the plain Transform, as in Unity: same place, parent, sibling index and children.
        private RectTransform SwapToRectTransform()
        {
            var old = m_transform;
            var rt = new RectTransform { m_gameObject = this };
            rt.CopyLocalFrom(old);
            int idx = old.GetSiblingIndex();
            rt.SetParentRaw(old.parent);
            rt.SetSiblingIndex(idx);
            foreach (var child in old.m_children.ToArray()) child.SetParentRaw(rt);
            old.SetParentRaw(null);
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => ComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => ComponentsInChildren(type, includeInactive).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)ComponentsInParent(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        internal IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            foreach (var c in m_components.ToArray())
                if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (var child in m_transform.m_children.ToArray())
                foreach (var c in child.gameObject.ComponentsInChildren(type, includeInactive))
                    yield return c;
        }

        internal IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components.ToArray())
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // A primitive: mesh filter, renderer with a default material, and a collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Adds a plain Collider and a Mesh that carries only a name, where Unity gives the
            // primitive its built-in mesh and a shape-specific collider.
            go.AddComponent<Collider>();
            return go;
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string[] parts = name.TrimStart('/').Split('/');
            foreach (var o in LiveOf(typeof(GameObject), false))
            {
                var g = (GameObject)o;
                if (g.transform.parent != null || g.name != parts[0]) continue;
                if (parts.Length == 1) return g;
                var t = g.transform.Find(string.Join("/", parts.Skip(1)));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            if (parts.Length == 1)
                foreach (var o in LiveOf(typeof(GameObject), false))
                    if (o.name == name) return (GameObject)o;
            return null;
        }

        // ---- destroy ----
        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray())
                if (!(c is Transform)) c.DestroyComponent();
            m_transform.SetParentRaw(null);
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }
    }
}
