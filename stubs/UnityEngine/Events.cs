// Stand-in for the engine's events (UnityEngine.Events): UnityAction delegates and UnityEvents that
// keep their listeners and call them in order on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        public virtual void RemoveAllListeners() => ClearListeners();
        internal abstract void ClearListeners();
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) m_Listeners.Add(call); }
        public void RemoveListener(UnityAction call) => m_Listeners.Remove(call);
        internal override void ClearListeners() => m_Listeners.Clear();
        public void Invoke() { foreach (var l in m_Listeners.ToArray()) l(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) m_Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => m_Listeners.Remove(call);
        internal override void ClearListeners() => m_Listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in m_Listeners.ToArray()) l(arg0); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        readonly List<UnityAction<T0, T1>> m_Listeners = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { if (call != null) m_Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) => m_Listeners.Remove(call);
        internal override void ClearListeners() => m_Listeners.Clear();
        public void Invoke(T0 arg0, T1 arg1) { foreach (var l in m_Listeners.ToArray()) l(arg0, arg1); }
    }
}
