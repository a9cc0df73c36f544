using System;
using System.Reflection;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// A deserializer that fills an existing object of the types it accepts.
    /// </summary>
    public interface IBaseContentDeserializer<TSerializer, TSource>
    {
        bool CanReadContent(Type type);

        void ReadContent(TSerializer s, TSource source, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            ReadContent(s, source, obj, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void ReadContent(TSerializer s, TSource source, object obj, Type type, ProgressTracker? progressTracker)
        {
            ReadContent(s, source, obj, type, progressTracker, null);
        }
    }
}
