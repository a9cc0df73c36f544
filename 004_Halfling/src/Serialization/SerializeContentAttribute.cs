using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Like <see cref="ReflectiveSerializationAttribute"/>, for types whose objects are filled in
    /// place by their owner rather than created on reading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public class SerializeContentAttribute : ReflectiveSerializationAttribute
    {
    }
}
