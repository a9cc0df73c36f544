/*
 * Marks types that write themselves to ObjectBits nodes through the shared base.
 */
using Halfling.ObjectBits;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectBits
{
    public interface IObjectBitsSerializable : IBaseSerializable<ObjectBitsSerializer, OBNode>
    {
    }
}
