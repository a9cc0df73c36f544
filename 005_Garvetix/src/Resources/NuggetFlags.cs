using System;

namespace Garvetix.Resources
{
    /// <summary>
    /// BelongsToPlayer is the only flag; None is zero.
    /// </summary>
    [Flags]
    internal enum NuggetFlags
    {
        None = 0,
        BelongsToPlayer = 1 << 0
    }
}
