using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Marks a member whose reading may run alongside the others. Members are read in order here,
    /// so Complete only records whether the member must be finished before the object is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class, Inherited = true)]
    public class ParallelSerializationAttribute : Attribute
    {
        public bool Complete { get; set; }
    }
}
