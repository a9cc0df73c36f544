/*
 * Places a run of parts grown outward from the origin, yielding one AddPart command per part.
 * Before each command is yielded, the part's cells are marked in the ship's grid so that later
 * picks avoid them. Because Generate is an iterator, the neighbor arrays are cleared only when the
 * consumer asks for the next command; in GeneratorProgress that happens after the previous part
 * was executed.
 */
using System;
using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Ships;
using Garvetix.Ships.Parts;

namespace Garvetix.Generators.Ships
{
	class AsteroidStage : GeneratorStage
	{
		#region Fields/properties

		[Serialize(Optional = true)]
		[Editable]
		public PartRules[] Parts;

		[Serialize(Optional = true)]
		[Editable]
		public int MinParts = 10, MaxParts = 10;

		#endregion
		#region Constructors

		public AsteroidStage()
        {
			// Generator has already been set by the base constructor at this point, so its
			// ShipRules supplies the default first rule.
			Parts = new PartRules[] { Generator.ShipRules.Parts[0] };
        }

		/// <summary>
		/// Field initializers for MinParts and MaxParts run before the base constructor, so values
		/// read through the reader replace them. Parts stays null only when it is absent from the
		/// data.
		/// </summary>
		[GenericConstructor]
		protected AsteroidStage(GenericSerialReader reader)
			: base(reader)
        {
			if (Parts == null)
				Parts = new PartRules[] { Generator.ShipRules.Parts[0] };
        }

		#endregion
		#region GeneratorStage overrides

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Halfling.Random.Rand rand)
		{
			// SafeRange returns MaxParts when it is not above MinParts, so the defaults of 10 and
			// 10 give exactly 10 parts.
			int numParts = rand.SafeRange(MinParts, MaxParts);
			// Parts[0] is picked when rand.Next() is below 0.75 or when fewer than two rules
			// exist, and Parts[1] otherwise; entries past index 1 are never used, and an empty
			// Parts makes the Parts[0] access throw.
			for (int i = 0; i < numParts; ++i)
			{
				// Choose a random part to add
				PartRules ruleToAdd = (rand.Next() < 0.75 || Parts.Length < 2) ? Parts[0] : Parts[1];

				// Generate a location for it
				IntVector2 cell;
				if(i == 0)
				{
					// Ensure that the first parts doesn't have any neighbors
					cell = IntVector2.Zero;
					// Resetting the whole grid drops marks left by earlier stages, so only the
					// origin counts as taken.
					currentShip.Grid.ClearCellGridTo(false);
					currentShip.Grid[cell] = true;
					currentShip.Grid.ClearNeighborArrays();
				}
				else
					cell = currentShip.Grid.GetRandomClearCell(ruleToAdd, true);

				// Add parts!
				foreach (IntVector2 offset in ruleToAdd.AllPoints)
					currentShip.Grid[cell + offset] = true;

				// The command uses rotation 0, with noError on and replaceExisting off.
				yield return AddPart(ruleToAdd, cell, 0, true, false);

				// Update the grid
				currentShip.Grid.ClearNeighborArrays();
			}
		}

		#endregion
	}
}
