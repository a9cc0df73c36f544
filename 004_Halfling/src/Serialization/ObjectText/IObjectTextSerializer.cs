using Halfling.ObjectText;
using Halfling.Serialization.Base;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// A serializer of the ObjectText form.
    /// </summary>
    public interface IObjectTextSerializer : IBaseSerializer<ObjectTextSerializer, IOTNode>
    {
    }
}
