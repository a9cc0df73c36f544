using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// A deserializer that fills existing objects of the types it accepts.
    /// </summary>
    public interface IGenericContentDeserializer
    {
        bool CanReadContent(Type type);

        void ReadContent(GenericSerialReader reader, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            ReadContent(reader, obj, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void ReadContent(GenericSerialReader reader, object obj, Type type, ProgressTracker? progressTracker)
        {
            ReadContent(reader, obj, type, progressTracker, null);
        }
    }
}
