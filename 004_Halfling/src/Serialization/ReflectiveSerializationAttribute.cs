using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Lets a type be written and read member by member. With Explicit, only members marked
    /// [Serialize] take part; without it, every public instance field and read/write property does.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = true)]
    public class ReflectiveSerializationAttribute : Attribute
    {
        public bool Explicit { get; set; }

        /// <summary>
        /// When true (the default), a new object is made with its parameterless constructor, so
        /// field initializers run; otherwise it is made without running any constructor.
        /// </summary>
        public bool InvokeDefaultConstructor { get; set; } = true;
    }
}
