/*
 * Grows rings of one part around every existing instance of another. Each surrounded part gets a
 * breadth-first walk outward from its rectangle: one queue holds the current ring and the other
 * collects the next. A visited set keeps any cell from being queued twice.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	// Wraps the indicated part with layers of another part.
	class SurroundWithPartsStage : BasePlacePartsStage
	{
		[Editable]
		[Serialize(Optional = true)]
		public PartRules PartToAdd;
		[Editable]
		[Serialize(Optional = true)]
		public PartRules PartToSurround;
		[Editable]
		[Serialize(Optional = true), Ranged(1, 10)]
		public int Layers = 1;


		public SurroundWithPartsStage()
		{
			PartToAdd = Generator.ShipRules.Parts[0];
			PartToSurround = Generator.ShipRules.Parts[0];
		}

		[GenericConstructor]
		protected SurroundWithPartsStage(GenericSerialReader reader) : base(reader)
		{
			if (this.PartToAdd == null)
			{
				PartToAdd = Generator.ShipRules.Parts[0];
			}
			if (this.PartToSurround == null)
			{
				PartToSurround = Generator.ShipRules.Parts[0];
			}
		}


		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			// The matches are copied up front, so parts added during the stage are not surrounded
			// in turn, even when both rules name the same part.
			foreach (var partToSurround in new List<Part>(currentShip.Parts.Where(p => p.Rules == this.PartToSurround)))
			{
				foreach (var command in SurroundPart(partToSurround))
				{
					yield return command;
				}
			}
		}


		private IEnumerable<GeneratorCommand> SurroundPart(Part partToSurround)
		{
			// The set is seeded with the part and its first ring, so expansion only moves outward.
			var visitedOuterCells = new HashSet<IntVector2>(partToSurround.Rect.Union(partToSurround.Rect.GetAdjacentCells(AdjacencyFlags.All)));
			var pendingCellsA = new Queue<IntVector2>(partToSurround.Rect.GetAdjacentCells(AdjacencyFlags.All));
			var pendingCellsB = new Queue<IntVector2>();
			for (var layer = 0; layer < Layers; ++layer)
			{
				while (pendingCellsA.Count > 0)
				{
					var loc = pendingCellsA.Dequeue();
					if (IsNewPartLocationValid(partToSurround.Ship, PartToAdd, loc, 0))
					{
						yield return AddPart(PartToAdd, loc, 0, true, true, true);
					}
					// Neighbours are queued whether or not this cell took a part, so rings pass
					// over occupied or invalid cells.
					foreach (var adj in new IntRect(loc, IntVector2.One).GetAdjacentCells(AdjacencyFlags.All))
					{
						if (!visitedOuterCells.Contains(adj))
						{
							visitedOuterCells.Add(adj);
							pendingCellsB.Enqueue(adj);
						}
					}
				}
				// The next ring becomes current. With Layers set to 2, the first and second rings
				// are tried, and the third is queued but never used.
				Util.Swap(ref pendingCellsA, ref pendingCellsB);
			}
		}
	}
}
