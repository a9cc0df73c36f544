using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Objects of this type are written once per operation; later references to the same object
    /// are written as a reference and read back as the same object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
    public class TrackMultipleReferencesAttribute : Attribute
    {
        /// <summary>
        /// Serializer types (BinarySerializer, ObjectTextSerializer, ...) that do not track.
        /// </summary>
        public Type[]? ExcludeSerializers { get; set; }
    }
}
