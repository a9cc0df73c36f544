using System;

namespace Halfling.PrettyPrinting
{
    /// <summary>
    /// Marks a type whose members are shown, member by member, when it is printed for reading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public class ReflectivePrettyPrintingAttribute : Attribute
    {
        public bool Explicit { get; set; }
    }
}
