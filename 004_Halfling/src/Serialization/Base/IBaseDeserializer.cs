using System;
using System.Reflection;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// A deserializer that creates the types it accepts from one format's source.
    /// </summary>
    public interface IBaseDeserializer<TSerializer, TSource>
    {
        bool CanRead(Type type);

        object Read(TSerializer s, TSource source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return Read(s, source, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        object Read(TSerializer s, TSource source, Type type, ProgressTracker? progressTracker)
        {
            return Read(s, source, type, progressTracker, null);
        }
    }
}
