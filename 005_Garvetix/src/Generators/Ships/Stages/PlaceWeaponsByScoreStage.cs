/*
 * Scores weapon placements as PlacePartsByScoreStage does, with optional weighted rotation orders.
 * The comparison favours the spot nearer the ship's edge that the weapon faces. A spot is rejected
 * when a normal part lies between it and that edge. Rotations 0 to 3 face the top, right, bottom
 * and left edges.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	// Places weapons by score, only where nothing blocks their firing direction out of the ship.
	class PlaceWeaponsByScoreStage : PlacePartsByScoreStage
	{
		[Editable]
		[Serialize(Optional = true)]
		public bool UseWeightedRotations;
		[Editable]
		[Serialize(Optional = true)]
		public RotationWeightValues RotationWeights = new RotationWeightValues();


		public PlaceWeaponsByScoreStage() : base()
		{ }

		[GenericConstructor]
		protected PlaceWeaponsByScoreStage(GenericSerialReader reader) : base(reader)
		{ }


		protected override int[] GetAllowedRotationsInPreferenceOrder(Ship ship, Rand rand)
		{
			if (UseWeightedRotations)
				return RotationWeights.PickRotationSequence(rand);
			return null;
		}
		protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return new LocationComparison(WeaponComparison);
		}

		protected static int WeaponComparison(Ship ship, IntRect aLoc, int aRot, IntRect bLoc, int bRot)
		{
			// Spots with different rotations are left unordered, as are rotations outside 0 to 3.
			if (aRot != bRot)
				return 0;
			switch (aRot)
			{
				case 0:
					// The result is positive when a lies nearer the top: with a.Top 2 and b.Top 5
					// this returns 5.CompareTo(2), which is 1.
					return bLoc.Top.CompareTo(aLoc.Top);
				case 1:
					return aLoc.Right.CompareTo(bLoc.Right);
				case 2:
					return aLoc.Bottom.CompareTo(bLoc.Bottom);
				case 3:
					return bLoc.Left.CompareTo(aLoc.Left);
				default:
					return 0;
			}
		}

		protected override bool IsNewPartLocationValid(Ship ship, PartRules part, IntVector2 loc, int rot)
		{
			if (!base.IsNewPartLocationValid(ship, part, loc, rot))
				return false;
			var bounds = ship.Parts.BoundingRect.Value;
			var rect = part.GetRect(loc, rot);
			IntRect checkRect;
			// Builds a strip as wide as the part, running from the part's facing edge to the
			// matching edge of the bounds. For rotation 0, with the part spanning columns 3 to 5
			// at top 4 and bounds top 0, the strip edges are 3, 0, 5 and 4.
			switch (rot)
			{
				case 0:
					checkRect = IntRect.FromEdges(rect.Left, bounds.Top, rect.Right, rect.Top);
					break;
				case 1:
					checkRect = IntRect.FromEdges(rect.Right, rect.Top, bounds.Right, rect.Bottom);
					break;
				case 2:
					checkRect = IntRect.FromEdges(rect.Left, rect.Bottom, rect.Right, bounds.Bottom);
					break;
				case 3:
					checkRect = IntRect.FromEdges(bounds.Left, rect.Top, rect.Left, rect.Bottom);
					break;
				default:
					return false;
			}
			return !checkRect.Any(cell => ship.Parts.HasPartAt(cell, PartRectType.Normal, null));
		}
	}
}
