/*
 * Handles ten fixed scalar types in three forms. Binary and bit-node writes both go through
 * WriteBinary and both reads go through ReadBinary, so the two forms stay byte-identical and must
 * be changed together. In ReadBinary, the Type argument alone decides how many bytes are consumed.
 * Text reading handles bool and char by fixed rules; numbers get a strict invariant-culture parse
 * first and fall back to the expression evaluator.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// The numbers, bool and char that have no serializer of their own. The binary and bit-node
    /// forms are the BinaryWriter layout of the type; the text form is invariant-culture text,
    /// where numbers may also be written as expressions.
    /// </summary>
    [DefaultSerializer(Order = 1)]
    public class PrimitiveSerializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            // Only these ten types match; ushort, uint and ulong are not served here.
            return type == typeof(bool) || type == typeof(char) ||
                type == typeof(byte) || type == typeof(sbyte) ||
                type == typeof(short) || type == typeof(int) || type == typeof(long) ||
                type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public bool CanRead(Type type)
        {
            return CanWrite(type);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            WriteBinary(writer, obj);
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = node.GetDataWriter();
            WriteBinary(writer, obj);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Float and double use the round-trip format so the text parses back to the same
            // value; other numbers go through IFormattable with the invariant culture, so 1.5m
            // becomes "1.5" whatever the current culture.
            var text = obj switch
            {
                bool b => b ? "true" : "false",
                char c => c.ToString(),
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                double d => d.ToString("R", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => obj.ToString(),
            };
            OTFieldNode.Replace(node, text);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return ReadBinary(reader, type);
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var reader = node.GetDataReader();
            return ReadBinary(reader, type);
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException($"Cannot read {type.Name} from non-Field node at path \"{node.PathWithFile}\".");
            var text = fieldNode.Value;
            if (type == typeof(bool))
            {
                // The text is trimmed before parsing, and bool.TryParse ignores case, so " True "
                // reads as true; null text fails.
                if (bool.TryParse(text?.Trim(), out var b))
                    return b;
                throw new DeserializeException($"\"{text}\" is not true or false at path \"{node.PathWithFile}\".");
            }
            if (type == typeof(char))
            {
                // Exactly one character is required, with no trimming, so " a", an empty string
                // and null all fail.
                if (text is { Length: 1 })
                    return text[0];
                throw new DeserializeException($"\"{text}\" is not one character at path \"{node.PathWithFile}\".");
            }
            // Plain numbers are read directly; anything else is left to the evaluator.
            if (TryParse(text, type, out var value))
                return value;
            // Reached only for numeric types whose plain parse failed, such as "2*8" for an int;
            // the requested type picks the evaluator's result type.
            if (type == typeof(byte)) return ExpressionEvaluator.Evaluate<byte>(fieldNode);
            if (type == typeof(sbyte)) return ExpressionEvaluator.Evaluate<sbyte>(fieldNode);
            if (type == typeof(short)) return ExpressionEvaluator.Evaluate<short>(fieldNode);
            if (type == typeof(int)) return ExpressionEvaluator.Evaluate<int>(fieldNode);
            if (type == typeof(long)) return ExpressionEvaluator.Evaluate<long>(fieldNode);
            if (type == typeof(float)) return ExpressionEvaluator.Evaluate<float>(fieldNode);
            if (type == typeof(double)) return ExpressionEvaluator.Evaluate<double>(fieldNode);
            // Only decimal is left at this point, because bool and char returned earlier.
            return ExpressionEvaluator.Evaluate<decimal>(fieldNode);
        }

        private static bool TryParse(string? text, Type type, out object value)
        {
            // The integer style allows surrounding whitespace and a leading sign but no thousands
            // separators, so "1,000" as an int goes to the evaluator. The float style does allow
            // them, so "1,000.5" parses directly as a double 1000.5.
            var integer = NumberStyles.Integer;
            var real = NumberStyles.Float | NumberStyles.AllowThousands;
            var culture = CultureInfo.InvariantCulture;
            bool ok;
            // A null text makes every TryParse return false. The final else is reached for decimal
            // alone, because the caller has already handled bool and char.
            if (type == typeof(byte)) { ok = byte.TryParse(text, integer, culture, out var v); value = v; }
            else if (type == typeof(sbyte)) { ok = sbyte.TryParse(text, integer, culture, out var v); value = v; }
            else if (type == typeof(short)) { ok = short.TryParse(text, integer, culture, out var v); value = v; }
            else if (type == typeof(int)) { ok = int.TryParse(text, integer, culture, out var v); value = v; }
            else if (type == typeof(long)) { ok = long.TryParse(text, integer, culture, out var v); value = v; }
            else if (type == typeof(float)) { ok = float.TryParse(text, real, culture, out var v); value = v; }
            else if (type == typeof(double)) { ok = double.TryParse(text, real, culture, out var v); value = v; }
            else { ok = decimal.TryParse(text, real, culture, out var v); value = v; }
            return ok;
        }

        private static void WriteBinary(BinaryWriter writer, object obj)
        {
            switch (obj)
            {
                case bool v: writer.Write(v); break;
                // A char is stored as a 2-byte UTF-16 code unit, not through
                // BinaryWriter.Write(char), which encodes with the writer's encoding and can vary
                // in length.
                case char v: writer.Write((ushort)v); break;
                case byte v: writer.Write(v); break;
                case sbyte v: writer.Write(v); break;
                case short v: writer.Write(v); break;
                case int v: writer.Write(v); break;
                case long v: writer.Write(v); break;
                case float v: writer.Write(v); break;
                case double v: writer.Write(v); break;
                case decimal v: writer.Write(v); break;
                // A boxed value of any other type, such as a uint, stops the write.
                default: throw new SerializeException($"{obj.GetType()} is not a primitive.");
            }
        }

        private static object ReadBinary(BinaryReader reader, Type type)
        {
            if (type == typeof(bool)) return reader.ReadBoolean();
            // This must mirror the ushort cast in WriteBinary.
            if (type == typeof(char)) return (char)reader.ReadUInt16();
            if (type == typeof(byte)) return reader.ReadByte();
            if (type == typeof(sbyte)) return reader.ReadSByte();
            if (type == typeof(short)) return reader.ReadInt16();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(long)) return reader.ReadInt64();
            if (type == typeof(float)) return reader.ReadSingle();
            if (type == typeof(double)) return reader.ReadDouble();
            // Any type not matched above is read as a 16-byte decimal, so this relies on CanRead
            // having limited the types.
            return reader.ReadDecimal();
        }
    }
}
