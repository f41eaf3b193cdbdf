// Stand-in for the engine's script attributes (UnityEngine.SerializeField, RequireComponent,
// DefaultExecutionOrder, ...). RequireComponent is honoured by AddComponent, DefaultExecutionOrder by
// the frame loop, SerializeField by Instantiate and JsonUtility.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        internal int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
}
