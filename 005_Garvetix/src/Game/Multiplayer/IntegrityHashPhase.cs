/*
 * Phases at which an integrity hash is taken, plus a delegate that checks a hash.
 */
namespace Garvetix.Game.Multiplayer;

internal enum IntegrityHashPhase : int
{
	None = 0, TickStart = 1, FixedUpdate = 2
}

internal delegate bool IntegrityHashValidator(int hash, out int expectedHash);
