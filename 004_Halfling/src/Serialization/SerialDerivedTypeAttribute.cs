using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// The name under which a derived type is written and chosen on reading. Without a name, the
    /// type's own name is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = true)]
    public class SerialDerivedTypeAttribute : Attribute
    {
        public SerialDerivedTypeAttribute()
        {
        }

        public SerialDerivedTypeAttribute(string typeName)
        {
            TypeName = typeName;
        }

        public string? TypeName { get; set; }
    }
}
