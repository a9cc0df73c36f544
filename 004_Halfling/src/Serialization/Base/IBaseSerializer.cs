using System;
using System.Reflection;

namespace Halfling.Serialization.Base
{
    /// <summary>
    /// A serializer that writes the types it accepts to one format's destination.
    /// </summary>
    public interface IBaseSerializer<TSerializer, TDest>
    {
        bool CanWrite(Type type);

        void Write(TSerializer s, TDest dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            Write(s, dest, obj, type, progressTracker);
        }

        /// <summary>
        /// The form without the member; a type implements one of the two forms.
        /// </summary>
        void Write(TSerializer s, TDest dest, object obj, Type type, ProgressTracker? progressTracker)
        {
            Write(s, dest, obj, type, progressTracker, null);
        }
    }
}
