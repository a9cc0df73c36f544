using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// A type that writes itself through the format-independent writer. It is read back by a
    /// [GenericConstructor] or through <see cref="IGenericContentDeserializable"/>.
    /// </summary>
    public interface IGenericSerializable
    {
        void WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
        {
            WriteTo(writer, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker)
        {
            WriteTo(writer, progressTracker, null);
        }
    }
}
