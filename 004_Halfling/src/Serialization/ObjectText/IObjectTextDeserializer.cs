using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// A deserializer of the ObjectText form.
    /// </summary>
    public interface IObjectTextDeserializer : IBaseDeserializer<ObjectTextSerializer, IOTNode>
    {
    }
}
