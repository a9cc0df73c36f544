using Garvetix.Ships.Parts;
using Halfling.Scene2D;

namespace Garvetix.Ships.Blueprints
{
	/// <summary>
	/// Which planned parts hang together with the contiguity origin. A planned part cut off from it
	/// is invalid (see <see cref="BlueprintPart"/>); unlike built parts, planned parts never split
	/// off into a new ship.
	/// </summary>
	internal class BlueprintContiguityManager : CommonBaseContiguityManager<BlueprintPart>
	{
		public BlueprintContiguityManager(Ship ship) : base(ship.BlueprintParts)
		{
			// Ahead of the blueprint parts' validity update, which reads the sets.
			UpdateBucket = UpdateBuckets.BlueprintContiguity;
		}

		protected override void Update(SceneRoot root)
		{
			UpdateContiguity();
		}
	}
}
