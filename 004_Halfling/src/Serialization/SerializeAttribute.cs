using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Marks a field or property for reflective serialization. A member without Optional is
    /// required: reading fails when its value is absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
    public class SerializeAttribute : Attribute
    {
        /// <summary>
        /// When true, an absent value leaves the member as it is (or sets DefaultValue when given).
        /// </summary>
        public bool Optional { get; set; }

        /// <summary>
        /// The key written and read instead of the member's name.
        /// </summary>
        public string? Alias { get; set; }

        /// <summary>
        /// Further keys accepted on reading when the main key is absent; never written.
        /// </summary>
        public string[]? AlternateAliases { get; set; }

        /// <summary>
        /// The value an optional member takes when its key is absent.
        /// </summary>
        public object? DefaultValue { get; set; }

        /// <summary>
        /// The member's existing object is filled in place instead of being replaced.
        /// </summary>
        public bool ReadContentOnly { get; set; }

        public bool Read { get; set; } = true;

        public bool Write { get; set; } = true;

        /// <summary>
        /// In ObjectText, an absent key is looked up in the nodes the member's group inherits from
        /// under the same name. Reading a group already follows inheritance, so this only marks
        /// the intent.
        /// </summary>
        public bool InheritMember { get; set; }

        /// <summary>
        /// A serializer type (created through the serializer cache) used for this member instead of
        /// the registered ones.
        /// </summary>
        public Type? OverrideSerializer { get; set; }

        public Type? OverrideDeserializer { get; set; }
    }
}
