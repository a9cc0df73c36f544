using System;
using System.Reflection;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// Writes a Nullable member as its value or as null, whatever serializer the value's type has.
    /// Named as a member's OverrideSerializer and OverrideDeserializer.
    /// </summary>
    public class NullableSerializer : IGenericSerializer, IGenericDeserializer
    {
        public bool CanWrite(Type type)
        {
            return Nullable.GetUnderlyingType(type) != null || !type.IsValueType;
        }

        public bool CanRead(Type type)
        {
            return CanWrite(type);
        }

        public void Write(GenericSerialWriter writer, object? obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            writer.Write(obj, type, WriteFlags.None, progressTracker, null);
        }

        public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return reader.Read(type, ReadFlags.None, progressTracker, null)!;
        }
    }
}
