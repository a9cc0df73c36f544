using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// The short form of <see cref="SerializeAttribute"/>; it has the same meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
    public class SerialAttribute : SerializeAttribute
    {
    }
}
