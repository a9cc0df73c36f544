/*
 * Places between MinParts and MaxParts copies of one part, one at a time. For each copy, Generate
 * asks the virtual hooks for a rotation order and a location comparison, then searches for the
 * best spot and yields an add command. It calls OnPlacingPart before the command and OnPartPlaced
 * after it. The first copy that has no valid spot ends the stage.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Collections.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	// Adds a random number of the given part to the ship at the best locations found.
	class PlacePartStage : BasePlacePartsStage
	{
		[Editable]
		[Serialize(Optional = true)]
		public PartRules Part;
		[Editable]
		[Serialize(Optional = true), Ranged(0, 100, HasSlider = true, SliderInterval = 1)]
		public int MinParts = 1;
		[Editable]
		[Serialize(Optional = true), Ranged(1, 100, HasSlider = true, SliderInterval = 1)]
		public int MaxParts = 1;


		public PlacePartStage()
		{
			Part = Generator.ShipRules.Parts[0];
		}

		[GenericConstructor]
		protected PlacePartStage(GenericSerialReader reader) : base(reader)
		{
			// Part is optional in saved data; when it is absent, the stage falls back to the first
			// rule part, as the default constructor does.
			if (this.Part == null)
			{
				Part = Generator.ShipRules.Parts[0];
			}
		}


		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			var numParts = rand.SafeRange(MinParts, MaxParts);
			for (var i = 0; i < numParts; ++i)
			{
				// These are fetched for each copy, so random rotation orders and comparisons can
				// differ between copies.
				var allowedRots = GetAllowedRotationsInPreferenceOrder(currentShip, rand);
				var comparison = GetLocationComparison(currentShip, rand);
				if(TryFindBestPartLocation(currentShip, Part, allowedRots, comparison, rand, out var loc, out var rot))
				{
					OnPlacingPart(currentShip, Part, loc, rot);
					yield return AddPart(Part, loc.Location, rot, false, true, true);
					// This runs only once the caller advances past the yield, and it reads the new
					// part back from the ship at the chosen spot.
					OnPartPlaced(currentShip.Parts[loc.Location, PartRectType.Normal]);
				}
				else
				{
					// If we can't find anywhere to place a part, stop trying for the rest of the parts.
					yield break;
				}
			}
		}


		protected virtual void OnPlacingPart(Ship ship, PartRules part, IntRect loc, int rot)
		{ }
		protected virtual void OnPartPlaced(Part part)
		{ }
		protected virtual int[] GetAllowedRotationsInPreferenceOrder(Ship ship, Rand rand)
		{
			return null;
		}
		protected virtual LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return new LocationComparison(DefaultComparison);
		}
	}
}
