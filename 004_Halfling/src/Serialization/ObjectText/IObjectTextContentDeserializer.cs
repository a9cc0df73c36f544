using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// A deserializer that fills existing objects from ObjectText.
    /// </summary>
    public interface IObjectTextContentDeserializer : IBaseContentDeserializer<ObjectTextSerializer, IOTNode>
    {
    }
}
