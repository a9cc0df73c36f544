/*
 * Covers a ship with one part type by trying each cell of its bounding rect, in a chosen order, as
 * the location of a new rotation-0 part. Each try uses the base stage's IsNewPartLocationValid, so
 * a part is only added over replaceable parts, and only where it fits, gets a door if it needs
 * one, and keeps nearby paths connected. The whole cell order is walked once per iteration, and
 * each validity check happens just before its add command is yielded.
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
	internal class FillWithPartsStage : BasePlacePartsStage
	{
		#region Data
		/// <summary>
		/// Part type to place; it falls back to the ship's first part rules when unset.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public PartRules Part;
		[Serialize(Optional = true)]
		[Editable]
		public FillOrderMode FillOrder;
		/// <summary>
		/// Number of full passes over the cell order.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		[Ranged(1, 10)]
		public int Iterations = 2;
		#endregion

		public FillWithPartsStage ( )
		{
			this.Part = this.Generator.ShipRules.Parts[0];
		}

		[GenericConstructor]
		protected FillWithPartsStage ( GenericSerialReader reader )
			: base(reader)
		{
			if (this.Part == null)
			{
				this.Part = this.Generator.ShipRules.Parts[0];
			}
		}

		public override IEnumerable<GeneratorCommand> Generate ( Ship currentShip, Rand rand )
		{
			for (int i = 0; i < this.Iterations; i++)
			{
				foreach (IntVector2 loc in this.GetCellsInFillOrder(currentShip, rand))
				{
					#region Add part, if able
					if (this.IsNewPartLocationValid(currentShip, this.Part, loc, 0))
					{
						yield return this.AddPart(this.Part, loc, 0, true, true, true);
					}
					#endregion
				}
			}
			yield break;
		}

		#region Filling Strategies

		/// <summary>
		/// Throws NotSupportedException for a FillOrder value outside the three cases.
		/// </summary>
		private IEnumerable<IntVector2> GetCellsInFillOrder ( Ship ship, Rand rand )
		{
			switch (this.FillOrder)
			{
			case FillOrderMode.LineScan:
				return FillWithPartsStage.GetCellsInLineScanOrder(ship);
			case FillOrderMode.Random:
				return FillWithPartsStage.GetCellsInRandomOrder(ship, rand);
			case FillOrderMode.SixBySix:
				return FillWithPartsStage.GetCellsInSixBySixOrder(ship);
			default:
				throw new NotSupportedException(String.Format("Unknown FillOrderMode '{0}'.", this.FillOrder));
			}
		}

		/// <summary>
		/// Uses the rect's own cell enumeration order.
		/// </summary>
		private static IEnumerable<IntVector2> GetCellsInLineScanOrder ( Ship ship )
		{
			return ship.Parts.BoundingRect.Value;
		}

		/// <summary>
		/// Copies the cells into a list and shuffles it with the stage's Rand.
		/// </summary>
		private static IEnumerable<IntVector2> GetCellsInRandomOrder ( Ship ship, Rand rand )
		{
			List<IntVector2> cells = new List<IntVector2>(ship.Parts.BoundingRect.Value);
			rand.RandomizeOrder(cells);
			return cells;
		}

		/// <summary>
		/// Visits the bounds as a grid of 6 by 6 blocks. It tries offset (5,5) in every block
		/// first, then steps minorY down, then minorX. With bounds starting at (0,0), the first
		/// cells are (5,5), (11,5) and so on across the row. Block offsets are not clipped to the
		/// bounds, so a width of 8 gives majorX values 0 and 6, and x values 5 and 11.
		/// </summary>
		private static IEnumerable<IntVector2> GetCellsInSixBySixOrder ( Ship ship )
		{
			IntRect bounds = ship.Parts.BoundingRect.Value;
			for (int minorX = 5; minorX >= 0; minorX--)
			{
				for (int minorY = 5; minorY >= 0; minorY--)
				{
					for (int majorY = bounds.Top; majorY < bounds.Bottom; majorY += 6)
					{
						for (int majorX = bounds.Left; majorX < bounds.Right; majorX += 6)
						{
							yield return new IntVector2(majorX + minorX, majorY + minorY);
						}
					}
				}
			}
			yield break;
		}
		#endregion
		#region Nested Types

		public enum FillOrderMode
		{
			LineScan,
			Random,
			SixBySix
		}
		#endregion
	}
}
