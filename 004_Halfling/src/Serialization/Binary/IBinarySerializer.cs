using System.IO;
using Halfling.ObjectBits;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectBits;

namespace Halfling.Serialization.Binary
{
    /// <summary>
    /// A serializer of the binary form, which also serves bit nodes (usually through their data
    /// block).
    /// </summary>
    public interface IBinarySerializer :
        IBaseSerializer<BinarySerializer, BinaryWriter>,
        IBaseSerializer<ObjectBitsSerializer, OBNode>
    {
    }
}
