/*
 * Strategies for spreading resources across several storages: fixed order, priority by capacity or
 * contents, or even, random or proportional distribution.
 */
namespace Garvetix.Ships.Parts.Resources
{
	internal enum MultiResourceStorageMode
	{
		InOrder,
		InReverseOrder,
		PrioritizeMostEmptyCapacity,
		PrioritizeLeastEmptyCapacity,
		PrioritizeMostResources,
		PrioritizeLeastResources,
		DistributeEvenly,
		DistributeRandomly,
		DistributeProportionallyByAvailable,
		DistributeProportionallyByCapacity
	}
}
