using System;

namespace Halfling.Serialization.ObjectBits
{
    /// <summary>
    /// Marks the constructor that reads an object from a bit node. A BinaryReader parameter gets
    /// the node's data; an OBNode parameter gets the node itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class ObjectBitsConstructorAttribute : Attribute
    {
    }
}
