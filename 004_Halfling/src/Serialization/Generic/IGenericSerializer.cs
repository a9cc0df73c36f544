using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// A serializer that writes the types it accepts through the format-independent writer, so it
    /// serves every format.
    /// </summary>
    public interface IGenericSerializer
    {
        bool CanWrite(Type type);

        void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            Write(writer, obj, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker)
        {
            Write(writer, obj, type, progressTracker, null);
        }
    }
}
