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

        void Write(TSerializer s, TDest dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member);
    }
}
