/*
 * Carries a batch of color values for part UI colors, built from either one pair or a whole
 * dictionary. IsEmpty is true when the batch has no pairs. Execute walks the pairs in order,
 * skipping null entries. Unless forced, it also skips entries whose ship is missing, not
 * operational, not in the simulation, or whose part is destroyed, and entries that need command
 * rights the sender lacks.
 */
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Halfling.Developer.Editing;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetUIColors")]
	class MPSetUIColorsInput : MPInput
	{

		/// <summary>
		/// Optional in serialized data, so it stays false when absent.
		/// </summary>
		[Serialize(Optional = true)]
		public bool IsBuildMode { get; set; }

		[Serialize(ReadContentOnly = true)]
		public List<(PartUIColor Color, Halfling.Graphics.Color Value)> ColorValues { get; } = new List<(PartUIColor Color, Halfling.Graphics.Color Value)>();

		public override bool IsEmpty => ColorValues.Count == 0;

		public MPSetUIColorsInput() { }

		public MPSetUIColorsInput(PartUIColor uiColor, Halfling.Graphics.Color color)
		{
			if (uiColor == null) { throw new ArgumentNullException(nameof(uiColor)); }
			ColorValues.Add((uiColor, color));
		}

		public MPSetUIColorsInput(IDictionary<PartUIColor, Halfling.Graphics.Color> colorValues)
		{
			if (colorValues == null) { throw new ArgumentNullException(nameof(colorValues)); }
			// Pairs are copied in the dictionary's enumeration order.
			foreach (var (k, v) in colorValues)
			{
				ColorValues.Add((k, v));
			}
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			foreach (var (uiColor, value) in ColorValues)
			{
				if (uiColor == null) { continue; }
				if (!force)
				{
					if (uiColor.Ship == null || !uiColor.IsOperational || !uiColor.Ship.ExistsInSim(game.Sim) || uiColor.Part.IsDestroyed) { continue; }
					if (IsBuildMode && uiColor.Rules.AlwaysAllowInBuildMode)
					{
						_ = uiColor.Ship.IsConstructionLegal;
					}
					// A failed check skips only this entry, and the rest of the batch is still
					// applied.
					if (uiColor.Rules.RequiresCommand && !uiColor.Ship.Commands.CanExecuteCommandsFrom(playerIndex)) { continue; }
				}
				uiColor.Color = value;
			}
		}

	}

}
