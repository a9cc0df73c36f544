using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Another name of <see cref="ReflectiveSerializationAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = true)]
    public class ReflectiveSerializableAttribute : ReflectiveSerializationAttribute
    {
    }
}
