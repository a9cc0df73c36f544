/*
 * Specialises score-based placement by overriding its two hooks. Rotation order comes from
 * RotationWeights only when UseWeightedRotations is set. Location comparison comes from the
 * configured PlacementStrategy.
 */
using Garvetix.Ships;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Developer.Editing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages
{
	class PlacePartsByScoreWithStrategyStage : PlacePartsByScoreStage
	{
		[Serialize(Optional = true)]
		[EditableAttribute]
		public PartPlacementStrategy PlacementStrategy;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public bool UseWeightedRotations;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public RotationWeightValues RotationWeights = new RotationWeightValues();

		public PlacePartsByScoreWithStrategyStage()
		{
		}
		
		[GenericConstructor]
		protected PlacePartsByScoreWithStrategyStage(GenericSerialReader reader)
		: base(reader)
		{
		}

		protected override int[] GetAllowedRotationsInPreferenceOrder(Ship ship, Rand rand)
		{
			if (!UseWeightedRotations)
			{
				// Returning null matches the base class and leaves the rotation order unspecified.
				return null;
			}
			return RotationWeights.PickRotationSequence(rand);
		}

		protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			// The base loop calls this on every round, so each part placement uses the strategy's
			// current value.
			return GetComparisonForStrategy(PlacementStrategy);
		}
	}
}
