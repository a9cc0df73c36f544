using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// A type that fills itself through the format-independent reader.
    /// </summary>
    public interface IGenericContentDeserializable
    {
        void ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker, MemberInfo? member)
        {
            ReadContentFrom(reader, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void ReadContentFrom(GenericSerialReader reader, ProgressTracker? progressTracker)
        {
            ReadContentFrom(reader, progressTracker, null);
        }
    }
}
