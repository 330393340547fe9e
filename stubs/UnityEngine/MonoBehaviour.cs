// Stand-in for Unity: Component, Behaviour and MonoBehaviour (lifecycle, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_pendingOwner;
        internal GameObject m_gameObject;

        public Component() { m_gameObject = s_pendingOwner; }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();

        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            MarkDestroyed();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_live; // OnEnable has run and OnDisable not yet

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (gameObject != null && !gameObject.m_suspendActivation) RefreshState(gameObject.activeInHierarchy);
            }
        }

        internal void SetEnabledRaw(bool value) => m_enabled = value;

        internal void RefreshState(bool goActive)
        {
            if (m_destroyed) return;
            if (goActive && !m_awoken)
            {
                m_awoken = true;
                OnAwake();
            }
            if (m_destroyed) return;
            bool shouldLive = goActive && m_enabled && m_awoken;
            if (shouldLive && !m_live) { m_live = true; OnBecameLive(); }
            else if (!shouldLive && m_live) { m_live = false; OnBecameDead(!goActive); }
        }

        internal virtual void OnAwake() { }
        internal virtual void OnBecameLive() { }
        internal virtual void OnBecameDead(bool deactivated) { }

        internal override void DestroyComponent()
        {
            if (m_destroyed) return;
            if (m_live) { m_live = false; OnBecameDead(true); }
            StandInOnDestroyed();
            base.DestroyComponent();
        }

        internal virtual void StandInOnDestroyed() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal readonly LifeMethods m_life;

        public MonoBehaviour()
        {
            m_life = LifeMethods.For(GetType());
            StandInLoop.Register(this);
        }

        internal void Call(MethodInfo m)
        {
            if (m == null) return;
            // Whatever the invoked method returns is dropped. A lifecycle method written as an
            // IEnumerator iterator therefore never runs its body here, unlike Unity, where Start
            // may be a coroutine.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal override void OnAwake() => Call(m_life.Awake);
        internal override void OnBecameLive() => Call(m_life.OnEnable);

        internal override void OnBecameDead(bool deactivated)
        {
            Call(m_life.OnDisable);
            if (deactivated) StopAllCoroutines();
        }

        internal override void StandInOnDestroyed()
        {
            StopAllCoroutines();
            if (m_awoken) Call(m_life.OnDestroy);
            StandInLoop.Unregister(this);
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (gameObject != null && !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Advance();
            return co;
        }

        /// <summary>
        /// Only the Coroutine overload exists here; Unity also offers StopCoroutine taking an
        /// IEnumerator or a method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.m_done = true;
            m_coroutines.Remove(routine);
        }

        /// <summary>
        /// This is internal in this stub, while Unity's StopAllCoroutines is public, so user code
        /// cannot call it here.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.m_done = true;
            m_coroutines.Clear();
        }
    }

    // Lifecycle methods are private in user code: found by reflection, cached per type.
    internal sealed class LifeMethods
    {
        private static readonly Dictionary<Type, LifeMethods> s_cache = new Dictionary<Type, LifeMethods>();
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;

        public static LifeMethods For(Type t)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue(t, out var lm)) return lm;
                lm = new LifeMethods
                {
                    Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                    Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
                    OnGUI = Find(t, "OnGUI"), OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
                    OnApplicationQuit = Find(t, "OnApplicationQuit"),
                };
                s_cache[t] = lm;
                return lm;
            }
        }

        public static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
