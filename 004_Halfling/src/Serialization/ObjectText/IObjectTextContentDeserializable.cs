using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// A type that fills itself from ObjectText.
    /// </summary>
    public interface IObjectTextContentDeserializable : IBaseContentDeserializable<ObjectTextSerializer, IOTNode>
    {
    }
}
