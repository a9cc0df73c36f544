using System;

namespace Halfling.Serialization
{
    /// <summary>
    /// Options of one read. EnsureClosed, Old and ReadPrimary are taken as given by callers; a
    /// value is read the same way with or without them.
    /// </summary>
    [Flags]
    public enum ReadFlags
    {
        None = 0,
        Normal = None,
        /// <summary>Reads the object's content only, without its type or reference header.</summary>
        ContentOnly = 1,
        EnsureClosed = 2,
        Old = 4,
        ReadPrimary = 8,
    }
}
