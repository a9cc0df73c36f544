/*
 * Serializable multiplayer input that carries a ship and a flight direction and, on Execute,
 * writes that direction into the ship's metadata.
 */
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetFlightDirection")]
    internal class MPSetFlightDirection : MPInput
	{
		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public ShipFlightDirection FlightDirection { get; private set; }

		public MPSetFlightDirection(Ship ship, ShipFlightDirection flightDirection)
		{
			if (ship == null)
				throw new ArgumentNullException("ship");
			Ship = ship;
			FlightDirection = flightDirection;
		}

		public override void Execute(GameRoot game, int sourcePlayer, MessengerID playerID, bool force = false)
		{
			// Unless forced, the change is dropped when the ship is null, not selectable by the
			// sending player, or absent from the given simulation.
			if (force || (Ship != null && Ship.IsSelectableBy(sourcePlayer) && Ship.ExistsInSim(game.Sim)))
				Ship.Metadata.FlightDirection = FlightDirection;
		}
	}
}
