/*
 * Spends a randomly drawn score budget on parts. Each round picks a weighted part whose score
 * still fits and asks the overridable hooks for a rotation order and a location comparison. It
 * then places the part at the best location found and subtracts its score; a part with no location
 * is dropped from the candidates. Subclasses see each placement through OnPlacingPart before the
 * add command is yielded and through OnPartPlaced after the enumerator resumes.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Random;
using System;
using System.Collections.Generic;
using Halfling.Developer.Editing;
using System.Linq;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	// This stage will place parts until it's added that many score points to the ship.
	class PlacePartsByScoreStage : BasePlacePartsStage
	{
		[Serialize(Optional = true)]
		[EditableAttribute]
		[RangedAttribute(0, 1000, HasSlider = true, SliderInterval = 1)]
		public int MinScore = 1;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		[RangedAttribute(0, 1000, HasSlider = true, SliderInterval = 1)]
		public int MaxScore = 1;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public ScoredPart[] Parts = new ScoredPart[0];

		public PlacePartsByScoreStage()
		{
		}
		
		[GenericConstructor]
		protected PlacePartsByScoreStage(GenericSerialReader reader)
		: base(reader)
		{
		}
		
		[ReflectiveSerialization(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class ScoredPart
		{
			[Serialize(Optional = true)]
			[EditableAttribute]
			public PartRules Part;
			
			[Serialize(Optional = true)]
			[EditableAttribute]
			[RangedAttribute(1, 10, HasSlider = true, SliderInterval = 1)]
			public int Score = 1;
			
			[Serialize(Optional = true)]
			[EditableAttribute]
			[RangedAttribute(0, 100, HasSlider = true, SliderInterval = 1)]
			public float Weight = 1;

			[GenericConstructor]
			protected ScoredPart(GenericSerialReader reader)
			{
				reader.ReflectiveRead(this, false);
				if (Part == null)
				{
					Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0];
				}
			}
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			var availableParts = new List<ScoredPart>(Parts);
			int totalScore = rand.SafeRange(MinScore, MaxScore);
			// Ends when the budget is spent or no remaining candidate fits it; with a budget of 5
			// and parts scoring 3 and 2, placing the 3 leaves 2, so only the 2-score part can be
			// drawn next.
			while (totalScore > 0 && availableParts.Any(p => p.Score <= totalScore))
			{
				// PickPart draws only from the parts still available, so a removed part is not
				// drawn again.
				ScoredPart sp = PickPart(availableParts, totalScore, rand);
				int[] rotations = GetAllowedRotationsInPreferenceOrder(currentShip, rand);
				LocationComparison comparison = GetLocationComparison(currentShip, rand);
				if (TryFindBestPartLocation(currentShip, sp.Part, rotations, comparison, rand, out var loc, out var rot))
				{
					// The hook receives the full part rectangle at the chosen rotation, not just
					// its location.
					OnPlacingPart(currentShip, sp.Part, sp.Part.GetRect(loc.Location, rot), rot);
					yield return AddPart(sp.Part, loc.Location, rot, false);
					// Looks the part up at its location only after the consumer has resumed past
					// the AddPart command.
					OnPartPlaced(currentShip.Parts[loc.Location, PartRectType.Normal]);
					totalScore -= sp.Score;
				}
				else
				{
					availableParts.Remove(sp);
				}
			}
		}

		protected virtual void OnPlacingPart(Ship ship, PartRules part, IntRect loc, int rot)
		{
		}
		
		protected virtual void OnPartPlaced(Part part)
		{
		}

		private ScoredPart PickPart(IEnumerable<ScoredPart> candidates, int remainingScore, Rand rand)
		{
			var wheel = new FloatRouletteWheel<ScoredPart>();
			// Filters by the remaining score again, so the wheel holds only parts that fit the
			// budget.
			foreach (ScoredPart part in candidates.Where(p => p.Score <= remainingScore))
			{
				wheel.Add(part, part.Weight);
			}
			return wheel.PickRandom(rand).Object;
		}

		protected virtual int[] GetAllowedRotationsInPreferenceOrder(Ship ship, Rand rand)
		{
			// The base behaviour supplies no rotation order; subclasses override this to supply
			// one.
			return null;
		}

		protected virtual LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return DefaultComparison;
		}
	}
}
