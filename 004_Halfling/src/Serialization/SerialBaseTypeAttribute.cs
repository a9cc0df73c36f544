using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Says how a value of this base type records its derived type. The type name goes in the
    /// field TypeFieldName; the value's own content goes under ValueFieldName, or beside the type
    /// field when ValueFieldName is "". With Explicit, only [SerialDerivedType] names are accepted.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
    public class SerialBaseTypeAttribute : Attribute
    {
        public const string DefaultTypeFieldName = "Type";
        public const string DefaultValueFieldName = "Value";

        public bool Explicit { get; set; }

        public string TypeFieldName { get; set; } = DefaultTypeFieldName;

        public string ValueFieldName { get; set; } = DefaultValueFieldName;
    }
}
