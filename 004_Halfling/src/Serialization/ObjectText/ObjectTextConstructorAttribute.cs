using System;

namespace Halfling.Serialization.ObjectText
{
    /// <summary>
    /// Marks the constructor that reads an object from an ObjectText node (an IOTNode parameter).
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor)]
    public class ObjectTextConstructorAttribute : Attribute
    {
    }
}
