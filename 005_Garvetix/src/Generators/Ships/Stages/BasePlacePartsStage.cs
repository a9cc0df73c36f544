/*
 * Decides where a generator stage may put a new part on a ship and ranks candidate spots. A spot
 * passes IsNewPartLocationValid only if every cell of the part's physical rect already holds a
 * part listed in ReplaceableParts, a trial add succeeds, a door can be made when the part needs
 * one, and the paths around the rect stay connected. The static comparisons each take two spots
 * and return a positive value when the first one scores higher: closer to the ship centre, deeper
 * inside the hull, or next to more aligned parts. RotationWeightValues turns four editable weights
 * into a random order of rotations to try.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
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
	internal abstract partial class BasePlacePartsStage : GeneratorStage
	{
		#region Data
		/// <summary>
		/// Part types that a new part may be placed over; IsPartReplaceable looks a part's rules up
		/// in this array.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public PartRules[] ReplaceableParts;
		/// <summary>
		/// Step limit passed to the breadth-first search in CheckPathSurroundingRemainsContiguous.
		/// </summary>
		[Serialize(Optional = true)]
		[Editable]
		public int ContiguousPathSearchLength = 16;
		#endregion

		protected BasePlacePartsStage ( )
		{
			ReplaceableParts = new PartRules[]
			{
				this.Generator.ShipRules.Parts[0]
			};
		}

		/// <summary>
		/// Serialized data may omit ReplaceableParts, since it is optional, so it falls back to the
		/// ship's first part rules, just as the parameterless constructor does.
		/// </summary>
		protected BasePlacePartsStage ( GenericSerialReader reader )
			: base(reader)
		{
			if (this.ReplaceableParts == null)
			{
				this.ReplaceableParts = new PartRules[]
				{
					this.Generator.ShipRules.Parts[0]
				};
			}
		}

		/// <summary>
		/// Wraps the single rotation in a one-element array and discards the rotation found, since
		/// it can only be that one.
		/// </summary>
		protected bool TryFindBestPartLocation ( Ship ship, PartRules part, int rot, LocationComparison locationComparison, Rand rand, out IntRect foundLoc )
		{
			int foundRot;
			return this.TryFindBestPartLocation(ship, part, new int[  ] { rot }, locationComparison, rand, out foundLoc, out foundRot);
		}

		protected bool TryFindBestPartLocation ( Ship ship, PartRules part, LocationComparison locationComparison, Rand rand, out IntRect foundLoc, out int foundRot )
		{
			return this.TryFindBestPartLocation(ship, part, null, locationComparison, rand, out foundLoc, out foundRot);
		}

		/// <summary>
		/// The cheap cell check runs first; each later step needs a trial ShipUpdateInfo, which is
		/// disposed before returning.
		/// </summary>
		protected virtual bool IsNewPartLocationValid ( Ship ship, PartRules part, IntVector2 loc, int rot )
		{
			IntRect physicalRect = part.GetPhysicalRect(loc, rot);
			if (!this.IsRectReplaceable(ship, physicalRect))
			{
				return false;
			}

			using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(ship))
			{
				InvalidReasons invalidReasons;
				// ReSharper disable once MergeIntoNegatedPattern
				if (!shipUpdateInfo.TryAddBlueprintPart(part, loc, rot, true, true, false, false, out invalidReasons, false))
				{
					return false;
				}
				return BasePlacePartsStage.NewPartHasAtLeastOneDoor(ship, part, loc, rot) && this.CheckPathSurroundingRemainsContiguous(ship, physicalRect);
			}
		}

		/// <summary>
		/// Cells outside the rect that hold a part and open into a part inside it with no wall
		/// between them are collected. The search then starts from one of them, treats the rect as
		/// blocked, and takes at most ContiguousPathSearchLength steps. The result is true only if
		/// every collected cell is reached, or if none was collected.
		/// </summary>
		protected bool CheckPathSurroundingRemainsContiguous ( Ship ship, IntRect rect )
		{
			HashSet<IntVector2> trackedNeighbours = new HashSet<IntVector2>();
			foreach (IntVector2 cell in rect.GetAdjacentCells(AdjacencyFlags.Sides))
			{
				Part part = ship.Parts[cell, PartRectType.Physical];
				if (part != null)
				{
					IntVector2 innerCell;
					// Works out which side of the rect the neighbour lies on and steps one cell
					// back inside. For a rect whose left edge is x=0, the neighbour (-1,3) maps to
					// (0,3).
					if (cell.X < rect.Left)
					{
						innerCell = new IntVector2(cell.X + 1, cell.Y);
					}
					else if (cell.X >= rect.Right)
					{
						innerCell = new IntVector2(cell.X - 1, cell.Y);
					}
					else if (cell.Y < rect.Top)
					{
						innerCell = new IntVector2(cell.X, cell.Y + 1);
					}
					else
					{
						innerCell = new IntVector2(cell.X, cell.Y - 1);
					}
					Part innerPart = ship.Parts[innerCell, PartRectType.Physical];
					if (innerPart != null && !part.IsWalledAgainst(innerPart, innerCell, true))
					{
						trackedNeighbours.Add(cell);
					}
				}
			}
			if (trackedNeighbours.Count == 0)
			{
				return true;
			}
			IntVector2 initialCell = trackedNeighbours.First<IntVector2>();
			using (IEnumerator<ValueTuple<IntVector2, int>> enumerator = ship.Paths.BreadthFirstPassabilitySearch(initialCell, this.ContiguousPathSearchLength, (IntVector2 c) => !rect.Contains(c), null).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					// Remove returns false for cells that were never tracked, so only the first
					// visit to a tracked cell counts toward emptying the set.
					if (trackedNeighbours.Remove(enumerator.Current.Item1) && trackedNeighbours.Count == 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// An empty cell fails the check just as a part of the wrong type does, so new parts only
		/// ever cover existing replaceable parts.
		/// </summary>
		protected virtual bool IsRectReplaceable ( Ship ship, IntRect rect )
		{
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			using (IEnumerator<IntVector2> enumerator = rect.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					IntVector2 cell = enumerator.Current;
					Part part = ship.Parts[cell, PartRectType.Normal];
					if (part == null || !this.IsPartReplaceable(part))
					{
						return false;
					}
				}
			}
			return true;
		}

		protected virtual bool IsPartReplaceable ( Part part )
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}
			return this.IsPartReplaceable(part.Rules);
		}

		protected virtual bool IsPartReplaceable ( PartRules part )
		{
			if (part == null)
			{
				throw new ArgumentNullException("part");
			}
			return Algorithms.IndexOf(this.ReplaceableParts, part) >= 0;
		}
		#region Statics
		/// <summary>
		/// Parts that don't need a door pass at once. Otherwise the part is added on a trial basis
		/// and the check passes if that add queued at least one blueprint door.
		/// </summary>
		protected static bool NewPartHasAtLeastOneDoor ( Ship ship, PartRules part, IntVector2 loc, int rot )
		{
			if (!part.GeneratorRequiresDoor)
			{
				return true;
			}
			using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(ship))
			{
				InvalidReasons invalidReasons;
				shipUpdateInfo.TryAddBlueprintPart(part, loc, rot, false, true, true, false, out invalidReasons, true);
				return shipUpdateInfo.BlueprintDoorsToAdd.Count > 0;
			}
		}

		/// <summary>
		/// Returns false for an empty cell. For a filled cell it returns true when any of the four
		/// side neighbours is empty, and also any diagonal one when includeDiagonals is set.
		/// </summary>
		protected static bool IsCellAdjacentToExterior ( Ship ship, IntVector2 cell, bool includeDiagonals )
		{
			if (!ship.Parts.HasPartAt(cell, PartRectType.Normal, null))
			{
				return false;
			}
			if (includeDiagonals)
			{
				IntVector2 topLeft = new IntVector2(cell.X - 1, cell.Y - 1);
				IntVector2 topRight = new IntVector2(cell.X + 1, cell.Y - 1);
				IntVector2 bottomLeft = new IntVector2(cell.X - 1, cell.Y + 1);
				IntVector2 bottomRight = new IntVector2(cell.X + 1, cell.Y + 1);
				if (!ship.Parts.HasPartAt(topLeft, PartRectType.Normal, null) || !ship.Parts.HasPartAt(topRight, PartRectType.Normal, null) || !ship.Parts.HasPartAt(bottomLeft, PartRectType.Normal, null) || !ship.Parts.HasPartAt(bottomRight, PartRectType.Normal, null))
				{
					return true;
				}
			}
			IntVector2 left = new IntVector2(cell.X - 1, cell.Y);
			IntVector2 right = new IntVector2(cell.X + 1, cell.Y);
			IntVector2 above = new IntVector2(cell.X, cell.Y - 1);
			IntVector2 below = new IntVector2(cell.X, cell.Y + 1);
			return !ship.Parts.HasPartAt(left, PartRectType.Normal, null) || !ship.Parts.HasPartAt(right, PartRectType.Normal, null) || !ship.Parts.HasPartAt(above, PartRectType.Normal, null) || !ship.Parts.HasPartAt(below, PartRectType.Normal, null);
		}

		/// <summary>
		/// Maps each strategy to its comparison delegate; an enum value outside the four cases
		/// throws NotSupportedException.
		/// </summary>
		protected static LocationComparison GetComparisonForStrategy ( BasePlacePartsStage.PartPlacementStrategy strategy )
		{
			switch (strategy)
			{
			case PartPlacementStrategy.None:
				return new LocationComparison(BasePlacePartsStage.DefaultComparison);
			case PartPlacementStrategy.Centralized:
				return new LocationComparison(BasePlacePartsStage.CentralizedComparison);
			case PartPlacementStrategy.Protected:
				return new LocationComparison(BasePlacePartsStage.ProtectedComparison);
			case PartPlacementStrategy.AlignWithSimilar:
				return new LocationComparison(BasePlacePartsStage.AlignWithSimilarComparison);
			default:
				throw new NotSupportedException(String.Format("Unknown PartPlacementStrategy '{0}'.", strategy));
			}
		}

		/// <summary>
		/// Scores every pair as equal, so no location is preferred.
		/// </summary>
		protected static int DefaultComparison ( Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot )
		{
			return 0;
		}

		protected static int CentralizedComparison ( Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot )
		{
			Vector2 center = ship.Parts.LocalCenter;
			// The arguments are reversed on purpose: the result is positive when aLoc's centre is
			// nearer the ship centre than bLoc's.
			return center.DistanceSquaredTo(bLoc.IntCenter).CompareTo(center.DistanceSquaredTo(aLoc.IntCenter));
		}

		protected static int ProtectedComparison ( Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot )
		{
			// Positive when aLoc lies deeper inside the hull than bLoc.
			return BasePlacePartsStage.GetProtectionDepth(ship, aLoc, aRot) - BasePlacePartsStage.GetProtectionDepth(ship, bLoc, bRot);
		}

		/// <summary>
		/// Grows rings of cells outward from the rect's border, one side step per ring. It returns
		/// the ring count at the moment a neighbour without a part is found. A rect with an empty
		/// cell directly beside its border returns 0; if every border neighbour holds a part but
		/// the next ring touches empty space, it returns 1.
		/// </summary>
		protected static int GetProtectionDepth ( Ship ship, IntRect loc, int rot )
		{
			int depth = 0;
			HashSet<IntVector2> visited = new HashSet<IntVector2>(loc);
			HashSet<IntVector2> ring = new HashSet<IntVector2>(loc.GetBorderCells());
			HashSet<IntVector2> nextRing = new HashSet<IntVector2>();
			while (ring.Count > 0)
			{
				foreach (IntVector2 cell in ring)
				{
					foreach (IntVector2 neighbour in new IntRect(cell, IntVector2.One).GetAdjacentCells(AdjacencyFlags.Sides))
					{
						if (!ship.Parts.HasPartAt(neighbour, PartRectType.Normal, null))
						{
							return depth;
						}
						if (!visited.Contains(neighbour))
						{
							visited.Add(cell);
							nextRing.Add(neighbour);
						}
					}
				}
				Util.Swap(ref ring, ref nextRing);
				nextRing.Clear();
				depth++;
			}
			return depth;
		}

		/// <summary>
		/// Positive when more aligned parts border aLoc than bLoc.
		/// </summary>
		protected static int AlignWithSimilarComparison ( Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot )
		{
			return BasePlacePartsStage.CountAlignedParts(ship, aLoc) - BasePlacePartsStage.CountAlignedParts(ship, bLoc);
		}

		/// <summary>
		/// Counts the distinct parts touching loc, diagonals included, that cover more than one
		/// cell and match loc's column span (same X and width) or row span (same Y and height). The
		/// set makes a long part that touches several adjacent cells count once.
		/// </summary>
		protected static int CountAlignedParts ( Ship ship, IntRect loc )
		{
			HashSet<Part> alignedParts = new HashSet<Part>();
			foreach (IntVector2 cell in loc.GetAdjacentCells(AdjacencyFlags.All))
			{
				Part part = ship.Parts[cell, PartRectType.Normal];
				if (part != null && part.Rect.Area > 1)
				{
					IntRect rect = part.Rect;
					if ((rect.X == loc.X && rect.Width == loc.Width) || (rect.Y == loc.Y && rect.Height == loc.Height))
					{
						alignedParts.Add(part);
					}
				}
			}
			return alignedParts.Count;
		}
		#endregion

		#region Nested Types

		/// <summary>
		/// Compares two candidate spots with their rotations; a positive result favours the first
		/// one.
		/// </summary>
		protected delegate int LocationComparison ( Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot );

		public enum PartPlacementStrategy
		{
			None,
			Centralized,
			Protected,
			AlignWithSimilar
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class RotationWeightValues
		{
			/// <summary>
			/// Rotations with a weight of zero or below are left out. The others are drawn one at a
			/// time without replacement, so the result holds each positive-weight rotation once, in
			/// drawn order. Weights 1, 0, 3, 0 give a two-element sequence made of rotations 0 and
			/// 2. Throws if all four weights are zero or below.
			/// </summary>
			public int[] PickRotationSequence ( Rand rand )
			{
				FloatRouletteWheel<int> floatRouletteWheel = new FloatRouletteWheel<int>();
				if (this.RotZeroWeight > 0)
				{
					floatRouletteWheel.Add(0, this.RotZeroWeight);
				}
				if (this.RotOneWeight > 0)
				{
					floatRouletteWheel.Add(1, this.RotOneWeight);
				}
				if (this.RotTwoWeight > 0)
				{
					floatRouletteWheel.Add(2, this.RotTwoWeight);
				}
				if (this.RotThreeWeight > 0)
				{
					floatRouletteWheel.Add(3, this.RotThreeWeight);
				}
				if (floatRouletteWheel.Count == 0)
				{
					throw new InvalidOperationException("Tried to pick a random weighted rotation sequence, but no rotations had positive weights.");
				}
				List<int> sequence = new List<int>(floatRouletteWheel.Count);
				while (floatRouletteWheel.Count > 0)
				{
					WeightedObject<int, float> weightedObject = floatRouletteWheel.PickRandom(rand);
					floatRouletteWheel.Remove(weightedObject);
					sequence.Add(weightedObject.Object);
				}
				return sequence.ToArray();
			}
			#region Data
			/// <summary>
			/// Weights for rotations 0 to 3, editable from 0 to 10; all default to 1, so every
			/// rotation takes part.
			/// </summary>
			[Serialize(Optional = true)]
			[Editable]
			[Ranged(0, 10, SliderInterval = 1, HasSlider = true)]
			public float RotZeroWeight = 1;
			[Serialize(Optional = true)]
			[Editable]
			[Ranged(0, 10, SliderInterval = 1, HasSlider = true)]
			public float RotOneWeight = 1;
			[Serialize(Optional = true)]
			[Editable]
			[Ranged(0, 10, SliderInterval = 1, HasSlider = true)]
			public float RotTwoWeight = 1;
			[Serialize(Optional = true)]
			[Editable]
			[Ranged(0, 10, SliderInterval = 1, HasSlider = true)]
			public float RotThreeWeight = 1; 
			#endregion
		}
		#endregion
	}
}
