/*
 * Records the ship that the sending player's cull lock points to, keyed by that player's
 * MessengerID.
 */
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetCullLock")]
	class MPSetCullLockInput : MPInput
	{

		[Serialize]
		public Ship Ship { get; private set; }

		public MPSetCullLockInput(Ship ship)
		{
			Ship = ship;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			// The key is the network ID rather than the player index, and a later input from the
			// same sender overwrites the entry.
			game.Sim.Mode.CullLocks[playerID] = Ship;
		}

	}

}
