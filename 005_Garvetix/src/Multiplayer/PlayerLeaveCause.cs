namespace Garvetix.Multiplayer;

/// <summary>
/// Records why a player left the game.
/// </summary>
internal enum PlayerLeaveCause : int
{
	Left = 0, Disconnected = 1, Kicked = 2
}
