using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// A deserializer that creates the types it accepts through the format-independent reader.
    /// </summary>
    public interface IGenericDeserializer
    {
        bool CanRead(Type type);

        object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return Read(reader, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker)
        {
            return Read(reader, type, progressTracker, null);
        }
    }
}
