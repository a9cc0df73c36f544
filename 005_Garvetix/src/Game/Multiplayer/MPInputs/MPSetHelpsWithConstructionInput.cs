/*
 * Toggles whether a ship helps with construction. The local immediate path changes only the
 * Displayed part of the ship's MPValue. Execute checks the sender's rights unless forced, then
 * replaces the whole value.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetHelpsWithConstruction")]
	class MPSetHelpsWithConstructionInput : MPInput
	{

		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public bool HelpsWithConstruction { get; private set; }

		public MPSetHelpsWithConstructionInput(Ship ship, bool helpsWithConstruction)
		{
			if (ship == null) { throw new ArgumentNullException(nameof(ship)); }
			Ship = ship;
			HelpsWithConstruction = helpsWithConstruction;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			if (Ship.ExistsInSim(game.Sim))
			{
				// The value is read into a local, its Displayed part is changed, and the result is
				// assigned back, which leaves the rest of the value as it was until Execute runs.
				var helpsWithConstruction = Ship.Metadata.HelpsWithConstruction;
				helpsWithConstruction.Displayed = HelpsWithConstruction;
				Ship.Metadata.HelpsWithConstruction = helpsWithConstruction;
			}
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{

			if (Ship == null) { return; }
			// Force skips the command and existence checks, but a null ship still returns early.
			if (!force)
			{
				if (!Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex) || 
					!Ship.ExistsInSim(game.Sim)) { return; }
			}

			Ship.Metadata.HelpsWithConstruction = new MPValue<bool>(HelpsWithConstruction);

		}

	}

}
