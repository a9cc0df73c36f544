/*
 * Declares flags for what collision avoidance considers, with All combining all three, plus a
 * contract for commands that can wait for crew and a set of icon value modes.
 */
using System;

namespace Garvetix.Ships.Commands
{
    [Flags]
    internal enum CollisionAvoidanceFlags
    {
        None = 0,
        Ships = 1 << 0,
        Doodads = 1 << 1,
        Nebulas = 1 << 2,
        All = Ships | Doodads | Nebulas
    }

    internal interface ICrewWaitableCommand
    {
        bool WaitForCrew { get; set; }
        float DistToDest { get; }
    }

    internal enum IconValueMode
    {
        None,
        Distance,
        Percentage
    }
}
