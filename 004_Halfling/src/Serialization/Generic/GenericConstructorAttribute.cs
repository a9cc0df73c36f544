using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// Marks the constructor, or the static factory method of the type, that reads an object from
    /// a <see cref="GenericSerialReader"/>. Its other parameters may be a
    /// <see cref="ProgressTracker"/> and the <see cref="MemberInfo"/> being read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    public class GenericConstructorAttribute : Attribute
    {
    }
}
