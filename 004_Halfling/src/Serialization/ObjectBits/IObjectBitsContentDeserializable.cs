/*
 * Marks types that fill themselves from ObjectBits nodes through the shared base.
 */
using Halfling.ObjectBits;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectBits
{
    public interface IObjectBitsContentDeserializable : IBaseContentDeserializable<ObjectBitsSerializer, OBNode>
    {
    }
}
