/*
 * Gives a type that fills itself from binary its other two forms. From a bit node it fills itself
 * with the binary reader over the node's data block. From text it uses its generic form and fails
 * when it has none.
 */
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.Binary
{
    /// <summary>
    /// A type that fills itself from its binary form; see <see cref="IBinarySerializable"/> for
    /// the bit-node and text forms.
    /// </summary>
    public interface IBinaryContentDeserializable :
        IBaseContentDeserializable<BinarySerializer, BinaryReader>,
        IBaseContentDeserializable<ObjectBitsSerializer, OBNode>,
        IBaseContentDeserializable<ObjectTextSerializer, IOTNode>
    {
        void IBaseContentDeserializable<ObjectBitsSerializer, OBNode>.ReadContentFrom(ObjectBitsSerializer s, OBNode source, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // The node's data block is read as a binary stream through the bit serializer's
            // BinarySerializer, mirroring IBinarySerializable's bit-node write.
            using var reader = source.GetDataReader();
            ((IBaseContentDeserializable<BinarySerializer, BinaryReader>)this).ReadContentFrom(s.BinarySerializer, reader, progressTracker, member);
        }

        void IBaseContentDeserializable<ObjectTextSerializer, IOTNode>.ReadContentFrom(ObjectTextSerializer s, IOTNode source, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Text needs IGenericContentDeserializable; a type with only the binary form can't be
            // filled from text, and the error names the file path.
            if (this is IGenericContentDeserializable generic)
                generic.ReadContentFrom(s.CreateGenericSerialReader(source), progressTracker, member);
            else
                throw new DeserializeException($"{GetType()} has no ObjectText form (at \"{source.PathWithFile}\").");
        }
    }
}
