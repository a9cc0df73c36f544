/*
 * Colour modes for multiplayer blips and ships, and for when the miniview shows in and out of
 * combat; Auto is 3 in the combat enum but 2 in the non-combat one.
 */
namespace Garvetix;

internal enum MPBlipColorMode : int
{
	RandomPerPlayer = 0, RandomPerTeam = 1, FriendAndFoe = 2
}

internal enum MPShipColorMode : int
{
	RandomPerPlayer = 0, RandomPerTeam = 1, FriendAndFoe = 2, Original = 3
}

internal enum MiniviewCombatMode : int
{
	DontShow = 0, ShowPlayer = 1, ShowEnemy = 2, Auto = 3
}

internal enum MiniviewNonCombatMode : int
{
    DontShow = 0, ShowPlayer = 1, Auto = 2
}
