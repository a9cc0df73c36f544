/*
 * Gives each career-mode node a sector type drawn at random from SectorTypes, weighted by
 * RandomWeight. An entry of weight 2 is picked about twice as often as one of weight 1.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Map;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "RandomSectorTypes")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal class RandomSectorTypesSpawner : GalaxySpawner {
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	public class SectorTypeInfo {
		[Serialize] [PortableHash]
		public ID<SectorTypeRules> Type;
		[Serialize(Optional = true), PortableHash]
		public float RandomWeight = 1f;
	}
	
	[Serialize] [PortableHash]
	public List<SectorTypeInfo> SectorTypes;

	protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
	{
		if (!(map.Game.Mode is CareerGameModeManager mode)) {
			return;
		}

		// The wheel is built once, and each node then draws on its own, so neighbouring nodes may
		// share a type or differ.
		FloatRouletteWheel<ID<SectorTypeRules>> sectorTypeWheel = new();
		foreach (var si in SectorTypes) {
			sectorTypeWheel.Add(si.Type, si.RandomWeight);
		}
		
		foreach (var node in map.Nodes) {
			var nodeData = mode.GetMapNodeData(node);
			nodeData.SectorTypeID = sectorTypeWheel.PickRandom(rand).Object;
		}
	}
}
