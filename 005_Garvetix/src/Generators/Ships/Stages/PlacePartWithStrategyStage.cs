/*
 * Reuses PlacePartStage's placement loop but takes the location comparison from
 * GetComparisonForStrategy for PlacementStrategy. When UseWeightedRotations is set, it draws the
 * rotation order from RotationWeights.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	// PlacePartStage, but with more control over how parts get placed.
	class PlacePartWithStrategyStage : PlacePartStage
	{
		[Editable]
		[Serialize(Optional = true)]
		public PartPlacementStrategy PlacementStrategy;

		[Editable]
		[Serialize(Optional = true)]
		public bool UseWeightedRotations;
		[Editable]
		[Serialize(Optional = true)]
		public RotationWeightValues RotationWeights = new RotationWeightValues();


		public PlacePartWithStrategyStage() : base()
		{ }

		[GenericConstructor]
		protected PlacePartWithStrategyStage(GenericSerialReader reader) : base(reader)
		{ }


		protected override int[] GetAllowedRotationsInPreferenceOrder(Ship ship, Rand rand)
		{
			// A fresh sequence is drawn on each call, so each copy placed gets its own order;
			// otherwise it returns null, as the base stage does.
			if (UseWeightedRotations)
				return RotationWeights.PickRotationSequence(rand);
			return null;
		}
		protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return GetComparisonForStrategy(PlacementStrategy);
		}
	}
}
