/*
 * Reads and writes ushort values for the binary, object-bits and object-text formats; text is
 * written with the invariant culture and read back as a plain integer or, when that parse fails,
 * through the expression evaluator.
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
    public class UInt16Serializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(UInt16);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // BinaryWriter stores a ushort as two little-endian bytes, matched by ReadUInt16 in
            // the binary Read.
            writer.Write((UInt16)obj);
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = node.GetDataWriter();
            writer.Write((UInt16)obj);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Formatted with the invariant culture so the text does not depend on the current
            // culture, matching the invariant parse in Read.
            OTFieldNode.Replace(node, ((UInt16)obj).ToString(CultureInfo.InvariantCulture));
        }

        public bool CanRead(Type type)
        {
            return type == typeof(UInt16);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return reader.ReadUInt16();
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return node.GetDataReader().ReadUInt16();
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Only a field node carries a value; any other node kind throws with its path and
            // file.
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException("Cannot read ushort from non-Field node at path \"" + node.PathWithFile + "\".");

            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 42 "
            // parses, while "70000" is out of range and falls through.
            if (UInt16.TryParse(fieldNode.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                return integer;

            // Text that is not a plain in-range integer is handed to ExpressionEvaluator for this
            // field.
            return ExpressionEvaluator.Evaluate<UInt16>(fieldNode);
        }
    }
}
