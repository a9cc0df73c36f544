/*
 * Converts enum values to and from three forms, each Write paired with the Read of the same form.
 * The binary and bit-node paths store the value as a raw 64-bit number, so either Read can rebuild
 * the enum with Enum.ToObject, even for numbers that match no named member. The text path stores a
 * field node and reads it back through Enum.TryParse.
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
    /// Enums: their value as a long in the binary and bit-node forms, their name (names joined by
    /// ", " for flags) in the text form, which also takes a number.
    /// </summary>
    [DefaultSerializer(Order = 1)]
    public class EnumSerializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type.IsEnum;
        }

        public bool CanRead(Type type)
        {
            return type.IsEnum;
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Every underlying type is widened to 8 bytes, so the stored size never depends on the
            // enum's declared base type; a byte-based value 3 becomes 03 00 00 00 00 00 00 00.
            writer.Write(Convert.ToInt64(obj, CultureInfo.InvariantCulture));
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // The data writer is disposed when the method returns, after the value has been
            // written.
            using var writer = node.GetDataWriter();
            writer.Write(Convert.ToInt64(obj, CultureInfo.InvariantCulture));
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Enum.ToString gives the member name, the names joined by ", " for flag combinations,
            // or the bare number when no name matches, and the text Read accepts all three.
            OTFieldNode.Replace(node, obj.ToString());
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Enum.ToObject narrows the long back to the enum's underlying type.
            return Enum.ToObject(type, reader.ReadInt64());
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var reader = node.GetDataReader();
            return Enum.ToObject(type, reader.ReadInt64());
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Only a field node holds a scalar; any other node kind is rejected with its path.
            if (node is not OTFieldNode fieldNode)
                throw new DeserializeException($"Cannot read {type.Name} from non-Field node at path \"{node.PathWithFile}\".");
            // Names are matched ignoring case; "A | B" is read like "A, B".
            var text = fieldNode.Value?.Replace('|', ',');
            // Parsing ignores case and also accepts digit strings such as "2"; for example "read |
            // write" becomes "read , write" before parsing. A null value skips the parse and goes
            // to the exception.
            if (text != null && Enum.TryParse(type, text, true, out var value))
                return value!;
            throw new DeserializeException($"\"{fieldNode.Value}\" is not a value of {type.Name} at path \"{node.PathWithFile}\".");
        }
    }
}
