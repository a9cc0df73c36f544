using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Options of one write. EnsureClosed and Old are taken as given by callers; a value is
    /// written the same way with or without them.
    /// </summary>
    [Flags]
    public enum WriteFlags
    {
        None = 0,
        /// <summary>Writes the object's content only, without its type or reference header.</summary>
        ContentOnly = 1,
        EnsureClosed = 2,
        Old = 4,
    }
}
