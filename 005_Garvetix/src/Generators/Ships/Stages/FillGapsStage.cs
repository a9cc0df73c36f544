/*
 * Fills empty cells of a ship that lie between existing parts by adding one chosen part type at
 * each such cell. Each iteration scans the ship's bounding rect and lists every empty cell whose
 * surroundings meet the fill mode. Only then does it yield one add command per listed cell, always
 * at rotation 0, so choices within an iteration depend only on the ship as it was when the scan
 * began. Running more iterations lets later scans see gaps formed by earlier fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Developer.Editing;
using Halfling.Serialization;

namespace Garvetix.Generators.Ships.Stages
{
	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	internal class FillGapsStage : GeneratorStage
	{
		#region Data
		/// <summary>
		/// Part type added into each gap; it falls back to the ship's first part rules when unset.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public PartRules Part;
		[Serialize(Optional = true)]
		[Editable]
		public GapFillMode FillMode;
		/// <summary>
		/// How many cells each directional scan looks outward for an existing part.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		[Ranged(1, 10)]
		public int ScanRange = 1;
		[Serialize(Optional = true)]
		[Editable]
		[Ranged(1, 10)]
		public int Iterations = 1;
		#endregion

		public FillGapsStage ( )
		{
			this.Part = this.Generator.ShipRules.Parts[0];
		}

		[GenericConstructor]
		protected FillGapsStage ( GenericSerialReader reader )
			: base(reader)
		{
			if (this.Part == null)
			{
				this.Part = this.Generator.ShipRules.Parts[0];
			}
		}

		/// <summary>
		/// The full list is built before the first yield, so no cell filled in this pass affects
		/// another cell's check in the same pass.
		/// </summary>
		public override IEnumerable<GeneratorCommand> Generate ( Ship currentShip, Rand rand )
		{
			for (int i = 0; i < this.Iterations; i++)
			{
				List<IntVector2> cellsToFill = new List<IntVector2>();
				foreach (IntVector2 pt in currentShip.Parts.BoundingRect.Value)
				{
					if (!currentShip.Parts.HasPartAt(pt, PartRectType.Normal, null))
					{
						if (this.ShouldFillCell(currentShip, pt))
						{
							cellsToFill.Add(pt);
						}
					}
				}
				foreach (IntVector2 loc in cellsToFill)
				{
					yield return this.AddPart(this.Part, loc, 0, true, false, true);
				}
			}
			yield break;
		}

		/// <summary>
		/// TwoSides needs a part on both sides of an opposite pair, left and right or up and down.
		/// ThreeSides needs parts in at least three of the four directions. With ScanRange 2 and
		/// parts at (3,5) and (6,5), the empty cell (5,5) passes TwoSides: left hits at distance 2
		/// and right at distance 1.
		/// </summary>
		private bool ShouldFillCell ( Ship ship, IntVector2 cell )
		{
			switch (this.FillMode)
			{
			case GapFillMode.TwoSides:
				return (this.ScanLeft(ship, cell) && this.ScanRight(ship, cell)) || (this.ScanUp(ship, cell) && this.ScanDown(ship, cell));
			case GapFillMode.ThreeSides:
			{
				int sidesFound = 0;
				if (this.ScanLeft(ship, cell))
				{
					sidesFound++;
				}
				if (this.ScanRight(ship, cell))
				{
					sidesFound++;
				}
				if (this.ScanUp(ship, cell))
				{
					sidesFound++;
				}
				if (this.ScanDown(ship, cell))
				{
					sidesFound++;
				}
				return sidesFound >= 3;
			}
			default:
				throw new NotSupportedException(String.Format("Unknown GapFillMode '{0}'.", this.FillMode));
			}
		}

		/// <summary>
		/// True as soon as any of the ScanRange cells beside the cell holds a part; the three scans
		/// below work the same way in their own directions.
		/// </summary>
		private bool ScanLeft ( Ship ship, IntVector2 cell )
		{
			for (int i = 1; i <= this.ScanRange; i++)
			{
				IntVector2 scanned = new IntVector2(cell.X - i, cell.Y);
				if (ship.Parts.HasPartAt(scanned, PartRectType.Normal, null))
				{
					return true;
				}
			}
			return false;
		}

		private bool ScanRight ( Ship ship, IntVector2 cell )
		{
			for (int i = 1; i <= this.ScanRange; i++)
			{
				IntVector2 scanned = new IntVector2(cell.X + i, cell.Y);
				if (ship.Parts.HasPartAt(scanned, PartRectType.Normal, null))
				{
					return true;
				}
			}
			return false;
		}

		private bool ScanUp ( Ship ship, IntVector2 cell )
		{
			for (int i = 1; i <= this.ScanRange; i++)
			{
				IntVector2 scanned = new IntVector2(cell.X, cell.Y - i);
				if (ship.Parts.HasPartAt(scanned, PartRectType.Normal, null))
				{
					return true;
				}
			}
			return false;
		}

		private bool ScanDown ( Ship ship, IntVector2 cell )
		{
			for (int i = 1; i <= this.ScanRange; i++)
			{
				IntVector2 scanned = new IntVector2(cell.X, cell.Y + i);
				if (ship.Parts.HasPartAt(scanned, PartRectType.Normal, null))
				{
					return true;
				}
			}
			return false;
		}
		#region Nested Types

		public enum GapFillMode
		{
			TwoSides,
			ThreeSides
		}
		#endregion
	}
}
