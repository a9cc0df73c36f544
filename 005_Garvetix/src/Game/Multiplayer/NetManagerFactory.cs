
/*
 * Delegate that builds a NetManager for a given GameRoot.
 */
namespace Garvetix.Game.Multiplayer;

internal delegate NetManager NetManagerFactory(GameRoot game);
