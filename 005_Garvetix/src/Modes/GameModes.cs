/*
 * Exposes factories that build the bounty or creative game mode manager for a given game.
 */
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Modes.Creative;
using Garvetix.Modes.Bounty;
namespace Garvetix.Modes{
internal static class GameModes{
	public static readonly GameModeFactory Bounty = g => new BountyGameModeManager(g);
	public static readonly GameModeFactory Creative = g => new CreativeGameModeManager(g);
}
}
