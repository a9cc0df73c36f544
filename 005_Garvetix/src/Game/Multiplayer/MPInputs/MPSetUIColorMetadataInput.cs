/*
 * Stores one UI color in ship metadata under the key formed by a part and a color rule ID. It has
 * no local immediate step, so the value changes only when Execute runs and the sender can command
 * the ship or the input is forced.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Halfling.Developer.Editing;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetUIColorMetadata")]
	class MPSetUIColorMetadataInput : MPInput
	{

		[Serialize]
		public Ship Ship { get; private set; }

		[Serialize]
		public PartSaveData Part { get; private set; }

		[Serialize]
		public ID<PartColorGuiRules> ColorID { get; private set; }

		[Serialize]
		public Halfling.Graphics.Color Color { get; private set; }

		public MPSetUIColorMetadataInput(Ship ship, PartSaveData part, ID<PartColorGuiRules> colorID, Halfling.Graphics.Color color)
		{

			if (ship == null) { throw new ArgumentNullException(nameof(ship)); }

			Ship = ship;
			Part = part;
			ColorID = colorID;
			Color = color;

		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Ship == null) { return; }
			if (!force && !Ship.Commands.IsCommandableBy(playerIndex)) { return; }
			// The tuple (part, colorID) is the key, so a second input for the same part and color
			// ID overwrites the first.
			var key = (Part, ColorID);
			Ship.Metadata.PartUIColorValues[key] = Color;
		}

	}

}
