/*
 * Joins the binary-stream and bit-node deserializer forms, so one class reads a type from either
 * source.
 */
using System.IO;
using Halfling.ObjectBits;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectBits;

namespace Halfling.Serialization.Binary
{
    public interface IBinaryDeserializer :
        IBaseDeserializer<BinarySerializer, BinaryReader>,
        IBaseDeserializer<ObjectBitsSerializer, OBNode>
    {
    }
}
