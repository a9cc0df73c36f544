using System;

namespace Halfling.Serialization
{
    [Flags]
    public enum ReadFlags
    {
        None = 0,
        Normal = None,
        /// <summary>Reads the object's content only, without its type or reference header.</summary>
        ContentOnly = 1,
        /// <summary>Fails when the source holds values that nothing read.</summary>
        EnsureClosed = 2,
        /// <summary>Reads the older layout where a type has one.</summary>
        Old = 4,
        /// <summary>Reads the primary value only, for reading that runs in more than one pass.</summary>
        ReadPrimary = 8,
    }
}
