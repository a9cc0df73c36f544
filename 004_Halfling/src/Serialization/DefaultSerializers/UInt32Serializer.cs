/*
 * Reads and writes uint values for the binary, object-bits and object-text formats; text uses the
 * invariant culture and is read back as a plain integer first, with the expression evaluator used
 * only when that parse fails.
 */
using System;
using System.Globalization;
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
    public class UInt32Serializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(UInt32);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // BinaryWriter stores a uint as four little-endian bytes, which ReadUInt32 in the
            // binary Read consumes.
            writer.Write((UInt32)obj);
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = node.GetDataWriter();
            writer.Write((UInt32)obj);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // The invariant culture keeps the written text independent of the current culture and
            // consistent with the invariant parse in Read.
            OTFieldNode.Replace(node, ((UInt32)obj).ToString(CultureInfo.InvariantCulture));
        }

        public bool CanRead(Type type)
        {
            return type == typeof(UInt32);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return reader.ReadUInt32();
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return node.GetDataReader().ReadUInt32();
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // A value can only come from a field node; lists, groups and other kinds throw with
            // the node's path and file.
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException("Cannot read uint from non-Field node at path \"" + node.PathWithFile + "\".");

            // Whitespace around the digits and a leading sign are allowed by NumberStyles.Integer,
            // so "4294967295" parses while "4294967296" overflows and falls through.
            if (UInt32.TryParse(fieldNode.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return integer;

            // Anything the integer parse rejects goes to ExpressionEvaluator with the whole field
            // node.
            return ExpressionEvaluator.Evaluate<UInt32>(fieldNode);
        }
    }
}
