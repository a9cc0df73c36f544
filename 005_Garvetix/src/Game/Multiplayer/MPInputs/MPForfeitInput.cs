/*
 * Carries a forfeit request as a serialized multiplayer input and applies it to the PvP mode. A
 * non-null DisconnectionForfeit lets the host forfeit for another player index, and the sim mode
 * is notified before the game mode.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Pvp;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Forfeit")]
	class MPForfeitInput : MPInput
	{
		[Serialize]
		public int? DisconnectionForfeit { get; set; }

		public override void Execute(GameRoot game, int sourcePlayer, MessengerID playerID, bool force = false)
		{
			if (DisconnectionForfeit != null)
			{
				// Only the host may name another player; the same input from anyone else is
				// dropped.
				if (sourcePlayer == ((BaseMPManager)game.NetManager).HostPlayer.PlayerIndex)
					sourcePlayer = DisconnectionForfeit.Value;
				else
					return;
			}

			PvpGameModeManager manager = (PvpGameModeManager)game.Mode;
			if (force || manager.CanForfeit(sourcePlayer))
			{
				((PvpSimModeManager)game.Sim.Mode).OnPlayerForfeited(sourcePlayer);
				manager.OnPlayerForfeited(sourcePlayer);
			}
		}
	}
}
