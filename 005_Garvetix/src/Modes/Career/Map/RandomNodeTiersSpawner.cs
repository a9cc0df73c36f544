/*
 * Overwrites every career-mode node's tier range with a random one. The low end is drawn from
 * TierRangeLow and the high end from TierRangeHigh, separately for each node. Outside career mode
 * nothing changes.
 */
using System;
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Utilities;

namespace Garvetix.Modes.Career.Map;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RandomNodeTiers")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class RandomNodeTiersSpawner : GalaxySpawner {
	[Serialize] [PortableHash]
	public Range<int> TierRangeLow;
	[Serialize] [PortableHash]
	public Range<int> TierRangeHigh;
	
	protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
	{
		if (!(map.Game.Mode is CareerGameModeManager mode)) {
			return;
		}
		
		foreach (var node in map.Nodes) {
			var nodeData = mode.GetMapNodeData(node);
			nodeData.TierRange = new Range<int>(
				rand.Int32(TierRangeLow),
				rand.Int32(TierRangeHigh)
			);
		}
	}
}
