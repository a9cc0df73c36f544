/*
 * Declares combinable lobby subscription flags and the two lobby kinds, co-op and PvP.
 */
using System;

namespace Garvetix.Multiplayer
{
    [Flags]
    public enum LobbySubscriptions
    {
        None = 0,
        Games = 1 << 0,
        Players = 1 << 1,
        Chat = 1 << 2
    }

    public enum LobbyType
    {
        CoOp,
        PvP
    }
}
