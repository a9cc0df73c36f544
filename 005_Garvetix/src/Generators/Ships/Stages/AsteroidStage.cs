using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using PartRules = Garvetix.Ships.Parts.PartRules;
using Halfling.Developer.Editing;

namespace Garvetix.Generators.Ships.Stages
{
	class AsteroidStage : GeneratorStage
	{
		/// <summary>
		/// Any combination of parts that may be generated. Defaults to the 'Asteroid'.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public ID<PartRules>[] Parts;

		/// <summary>
		/// Minimum amount of parts to spawn
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MinParts = 10;

		/// <summary>
		/// Maximum amount of parts to spawn
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		[Editable]
		public int MaxParts = 10;

		public AsteroidStage()
		{
			Parts = new[] { Generator.ShipRules.Parts[0].ID };
		}

		[GenericConstructor]
		protected AsteroidStage(GenericSerialReader reader)
			: base(reader)
		{
			if (Parts == null)
				Parts = new[] { Generator.ShipRules.Parts[0].ID };
		}

		public override IEnumerable<GeneratorCommand> Generate(Garvetix.Ships.Ship currentShip, Rand rand)
		{
			// Growth stops early if no free neighbours remain, so fewer than MinParts can be
			// placed.
			int partCount = rand.Int32(MinParts, MaxParts);
			HashSet<IntVector2> addedCells = new HashSet<IntVector2>();
			List<IntVector2> availableCells = new List<IntVector2>();

			void FlagAvailable(int x, int y)
			{
				IntVector2 c = new IntVector2(x, y);
				// A cell next to several placed cells is inserted only once, and cells already
				// placed are skipped via addedCells.
				if (!addedCells.Contains(c))
				{
					int index = availableCells.BinarySearch(c);
					if (index < 0)
						availableCells.Insert(~index, c);
				}
			}

			// Prepare available cells: growth starts at the ship's origin cell, as the modular
			// structure stage's does.
			availableCells.Add(IntVector2.Zero);

			while (addedCells.Count < partCount && availableCells.Count > 0)
			{
				// Choose randomly from available cells
				int index = rand.Int32(0, availableCells.Count - 1);
				IntVector2 cell = availableCells[index];
				availableCells.RemoveAt(index);

				PartRules partRules = currentShip.Rules.PartsByID[rand.SelectElement(Parts)];
				int rotation = partRules.IsRotateable ? rand.Int32(0, 3) : 0;
				bool flip = partRules.IsFlippable && rand.Boolean();
				// Cells are added to addedCells only after they are yielded, so the grown shape
				// stays connected.
				yield return AddPart(partRules, cell, rotation, flip, false, true);
				addedCells.Add(cell);

				FlagAvailable(cell.X - 1, cell.Y);
				FlagAvailable(cell.X + 1, cell.Y);
				FlagAvailable(cell.X, cell.Y - 1);
				FlagAvailable(cell.X, cell.Y + 1);
			}
		}
	}
}
