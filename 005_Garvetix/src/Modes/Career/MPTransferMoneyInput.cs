/*
 * Moves money from the player who sent the input to the player named by ToPlayerID. The amount
 * must be positive both when built and when executed, and the transfer is dropped whole if the
 * sender lacks the funds, so money is never split or taken partly.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "TransferMoney")]
	internal class MPTransferMoneyInput : MPInput
	{
		[Serialize]
		public int Amount { get; private set; }

		[Serialize]
		public MessengerID ToPlayerID { get; private set; }

		public MPTransferMoneyInput(int amount, MessengerID toPlayerID)
		{
			if (amount <= 0)
			{
				throw new ArgumentOutOfRangeException("amount");
			}
			this.Amount = amount;
			this.ToPlayerID = toPlayerID;
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (this.Amount <= 0)
			{
				return;
			}
			// The sender is found by the input's messenger ID, not by playerIndex.
			PlayerState fromPlayerState = game.GetPlayerState(playerID, true);
			PlayerState toPlayerState = game.GetPlayerState(this.ToPlayerID, true);
			// E.g. 50 held and 60 sent: nothing moves, and neither side changes.
			if (this.Amount > fromPlayerState.Money)
			{
				return;
			}
			fromPlayerState.AddMoney(-this.Amount);
			toPlayerState.AddMoney(this.Amount);
		}
	}
}
