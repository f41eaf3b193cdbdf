// Stand-in for the engine's events (UnityEngine.Events): UnityAction delegates and UnityEvents that
// keep their listeners and call them in order on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        public void RemoveAllListeners() => ClearListeners();
        internal abstract void ClearListeners();
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) m_Listeners.Add(call); }
        internal override void ClearListeners() => m_Listeners.Clear();
        /// <summary>
        /// Only listeners added through AddListener are called here; the engine's UnityEvent also
        /// calls the persistent listeners saved with the object.
        /// </summary>
        public void Invoke() { foreach (var l in m_Listeners.ToArray()) l(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) m_Listeners.Add(call); }
        internal override void ClearListeners() => m_Listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in m_Listeners.ToArray()) l(arg0); }
    }
}
