/*
 * Hands control of a ship to another human player identified by messenger ID. Only the player who
 * currently controls the ship can do so, and an ID that maps to no human player leaves the ship as
 * it was.
 */
using System;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Career;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TransferShipControl")]
internal class MPTransferShipControlInput : MPInput
{
	/// <summary>
	/// Sentinel that is compared against GetHumanPlayerIndex's result to mean the ID has no human
	/// player.
	/// </summary>
	private const int NoHumanPlayerIndex = -5;

	[Serialize]
	public Ship Ship { get; private set; }

	[Serialize]
	public MessengerID ToPlayerID { get; private set; }

	public MPTransferShipControlInput(Ship ship, MessengerID toPlayerID)
	{
		if (ship == null)
		{
			throw new ArgumentNullException("ship");
		}
		Ship = ship;
		ToPlayerID = toPlayerID;
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		// Inputs from any player other than the ship's current controller are ignored.
		if (Ship == null || Ship.Metadata.PlayerIndex != playerIndex)
		{
			return;
		}
		int humanPlayerIndex = game.GetHumanPlayerIndex(ToPlayerID, true);
		if (humanPlayerIndex != NoHumanPlayerIndex)
		{
			Ship.Metadata.PlayerIndex = humanPlayerIndex;
			// The original index is set too, so the new owner stays recorded as the ship's first
			// owner.
			Ship.Metadata.OriginalPlayerIndex = humanPlayerIndex;
		}
	}
}
