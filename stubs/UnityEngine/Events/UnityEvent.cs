// Stand-in for Unity: UnityEngine.Events (UnityEvent, UnityAction) — listeners are kept in a list and really invoked.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        // Runtime listeners are not copied by Instantiate, as in Unity.
        [NonSerialized] internal List<UnityAction> _listeners;
        private List<UnityAction> Listeners => _listeners ?? (_listeners = new List<UnityAction>());

        public void AddListener(UnityAction call) { if (call != null) Listeners.Add(call); }
        public void Invoke() { foreach (var l in Listeners.ToArray()) l(); }
    }

    [Serializable]
    public abstract class UnityEvent<T0>
    {
        [NonSerialized] internal List<UnityAction<T0>> _listeners;
        private List<UnityAction<T0>> Listeners => _listeners ?? (_listeners = new List<UnityAction<T0>>());

        public void AddListener(UnityAction<T0> call) { if (call != null) Listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (var l in Listeners.ToArray()) l(arg0); }
    }
}
