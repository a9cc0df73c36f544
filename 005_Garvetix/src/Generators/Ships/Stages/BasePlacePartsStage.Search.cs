using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Ships.Stages
{
	internal abstract partial class BasePlacePartsStage
	{
		/// <summary>
		/// Tries the rotations in the order given (null: every rotation the part allows, 0 to 3)
		/// and, for the first rotation that fits anywhere, returns the best spot over the ship's
		/// bounds by <paramref name="locationComparison"/> (greater is better). Equally good spots
		/// are picked among at random, so a comparison that finds all spots equal picks any valid
		/// one. False when the part fits nowhere.
		/// </summary>
		protected bool TryFindBestPartLocation ( Ship ship, PartRules part, int[] rots, LocationComparison locationComparison, Rand rand, out IntRect foundLoc, out int foundRot )
		{
			foundLoc = default;
			foundRot = 0;
			if (ship.Parts.BoundingRect is not IntRect bounds)
			{
				return false;
			}

			rots ??= part.IsRotateable ? new[] { 0, 1, 2, 3 } : new[] { 0 };
			foreach (int rot in rots)
			{
				bool found = false;
				int equalCount = 0;
				for (int y = bounds.Top; y < bounds.Bottom; y++)
				{
					for (int x = bounds.Left; x < bounds.Right; x++)
					{
						var loc = new IntVector2(x, y);
						if (!this.IsNewPartLocationValid(ship, part, loc, rot))
						{
							continue;
						}

						IntRect rect = part.GetRect(loc, rot);
						int comparison = found ? locationComparison(ship, rect, rot, foundLoc, foundRot) : 1;
						if (comparison > 0)
						{
							found = true;
							foundLoc = rect;
							foundRot = rot;
							equalCount = 1;
						}
						else if (comparison == 0)
						{
							// Each of n equal spots ends up chosen with chance 1/n.
							equalCount++;
							if (rand.Int32(1, equalCount) == 1)
							{
								foundLoc = rect;
								foundRot = rot;
							}
						}
					}
				}
				if (found)
				{
					return true;
				}
			}
			return false;
		}
	}
}
