/*
 * Combinable flags choosing what can be targeted: ships, parts, ship-local points.
 */
using System;

namespace Garvetix.Game
{
    [Flags]
    internal enum PartTargeterTypes
    {
        Ships = 1 << 0,
        Parts = 1 << 1,
        ShipLocalPoint = 1 << 2
    }
}
