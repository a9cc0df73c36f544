using System;
using System.Reflection;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// A type that fills itself from one format's source. A new object is made first (with its
    /// parameterless constructor where it has one).
    /// </summary>
    public interface IBaseContentDeserializable<TSerializer, TSource>
    {
        void ReadContentFrom(TSerializer s, TSource source, ProgressTracker? progressTracker, MemberInfo? member)
        {
            ReadContentFrom(s, source, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void ReadContentFrom(TSerializer s, TSource source, ProgressTracker? progressTracker)
        {
            ReadContentFrom(s, source, progressTracker, null);
        }
    }
}
