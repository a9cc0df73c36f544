/*
 * Writes and reads plain strings in three formats: binary through BinaryWriter, object bits
 * through a node's data writer and reader, and object text as the value of a field node.
 */
using System;
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    [DefaultSerializer]
    public class StringSerializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(string);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // BinaryWriter.Write(string) stores a length prefix before the UTF-8 bytes, which
            // ReadString in the binary Read consumes to know where the string ends.
            writer.Write((string)obj);
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = node.GetDataWriter();
            writer.Write((string)obj);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Stored as a field node's value, the only node kind the object-text Read below
            // accepts.
            OTFieldNode.Replace(node, (string)obj);
        }

        public bool CanRead(Type type)
        {
            return type == typeof(string);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return reader.ReadString();
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return node.GetDataReader().ReadString();
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Lists, groups or any other non-field node are rejected with the node's path and file
            // in the message.
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException("Cannot read string from non-Field node at path \"" + node.PathWithFile + "\".");

            return fieldNode.Value;
        }
    }
}
