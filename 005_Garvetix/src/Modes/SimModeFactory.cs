/*
 * Delegate that builds a SimModeManager for a given SimRoot.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Simulation;

namespace Garvetix.Modes;

internal delegate SimModeManager SimModeFactory(SimRoot game);
