/*
 * Reads and writes ulong values for the binary, object-bits and object-text formats; text is
 * written in the invariant culture, and reading tries a plain integer parse before falling back to
 * the expression evaluator.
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
    public class UInt64Serializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(UInt64);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // BinaryWriter stores a ulong as eight little-endian bytes, read back by ReadUInt64 in
            // the binary Read.
            writer.Write((UInt64)obj);
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = node.GetDataWriter();
            writer.Write((UInt64)obj);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Invariant formatting makes the written digits the same under every current culture,
            // matching the invariant parse in Read.
            OTFieldNode.Replace(node, ((UInt64)obj).ToString(CultureInfo.InvariantCulture));
        }

        public bool CanRead(Type type)
        {
            return type == typeof(UInt64);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return reader.ReadUInt64();
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return node.GetDataReader().ReadUInt64();
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Non-field nodes have no value to parse, so they throw with their path and file.
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException("Cannot read ulong from non-Field node at path \"" + node.PathWithFile + "\".");

            // NumberStyles.Integer accepts surrounding whitespace and a leading sign;
            // "18446744073709551615" parses, while "18446744073709551616" is out of range and
            // falls through.
            if (UInt64.TryParse(fieldNode.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return integer;

            // Field text that is not a plain in-range integer is evaluated by ExpressionEvaluator
            // instead.
            return ExpressionEvaluator.Evaluate<UInt64>(fieldNode);
        }
    }
}
