using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Registers a serializer class with every serializer. Lower Order is asked first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class DefaultSerializerAttribute : Attribute
    {
        public int Order { get; set; }
    }
}
