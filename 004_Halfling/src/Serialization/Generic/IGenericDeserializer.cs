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

        object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member);
    }
}
