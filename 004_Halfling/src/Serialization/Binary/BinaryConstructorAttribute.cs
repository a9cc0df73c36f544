using System;

namespace Halfling.Serialization.Binary
{
    /// <summary>
    /// Marks the constructor that reads an object from a BinaryReader.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class BinaryConstructorAttribute : Attribute
    {
    }
}
