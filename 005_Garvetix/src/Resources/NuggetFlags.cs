using System;

namespace Garvetix.Resources
{
    /// <summary>
    /// BelongsToPlayer is the only flag; None is zero. AlwaysThere is its other name (a player's
    /// nugget is always there for that player, as DropNuggets' isPlayer).
    /// </summary>
    [Flags]
    internal enum NuggetFlags
    {
        None = 0,
        BelongsToPlayer = 1 << 0,
        AlwaysThere = BelongsToPlayer,
    }
}
