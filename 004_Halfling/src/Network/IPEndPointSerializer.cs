using System;
using System.Net;
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// Writes an <see cref="IPEndPoint"/> (an RPC argument of the lobby: a host's address for direct
    /// connections) as its text, "address:port".
    /// </summary>
    [DefaultSerializer]
    public class IPEndPointSerializer : IGenericSerializer, IGenericDeserializer
    {
        public bool CanWrite(Type type) => type == typeof(IPEndPoint);

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            writer.Write((object)obj.ToString()!, WriteFlags.None, null, member);
        }

        public bool CanRead(Type type) => type == typeof(IPEndPoint);

        public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return IPEndPoint.Parse(reader.Read<string>(ReadFlags.None, null, member)!);
        }
    }
}
