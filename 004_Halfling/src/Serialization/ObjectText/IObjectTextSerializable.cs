using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// A type that writes itself as ObjectText.
    /// </summary>
    public interface IObjectTextSerializable : IBaseSerializable<ObjectTextSerializer, IOTNode>
    {
    }
}
