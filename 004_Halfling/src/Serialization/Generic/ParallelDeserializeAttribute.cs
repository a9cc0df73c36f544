using System;
using System.Reflection;

namespace Halfling.Serialization.Generic
{
    /// <summary>
    /// Marks a type whose elements may be read alongside each other. Reading here keeps the
    /// elements' order and reads them one after another.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
    public class ParallelDeserializeAttribute : Attribute
    {
    }
}
