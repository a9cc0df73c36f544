/*
 * Delegate that builds a GameModeManager for a given GameRoot.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer.MPInputs;

namespace Garvetix.Modes;

internal delegate GameModeManager GameModeFactory(GameRoot game);
