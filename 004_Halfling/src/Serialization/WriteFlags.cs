using System;

namespace Halfling.Serialization
{
    [Flags]
    public enum WriteFlags
    {
        None = 0,
        /// <summary>Writes the object's content only, without its type or reference header.</summary>
        ContentOnly = 1,
        /// <summary>Fails when the destination still has unwritten parts.</summary>
        EnsureClosed = 2,
        /// <summary>Writes in the older layout where a type has one.</summary>
        Old = 4,
    }
}
