/*
 * Defines named integer constants for microupdate buckets, from -1 for weapons to 4 for crew, and
 * a bucket predicate.
 */
using Garvetix.Simulation;

namespace Garvetix
{
	internal static class MicroUpdateBuckets
	{
		public const int Weapons = -1;

		public const int Parts = 0;
		public const int ResetPathfinding = 1;
		public const int PathContiguity = 2;
		public const int Jobs = 3;
		public const int Crew = 4;

		public static bool IsGameplayBucket(int bucket)
		{
			return true;
		}
	}
}
