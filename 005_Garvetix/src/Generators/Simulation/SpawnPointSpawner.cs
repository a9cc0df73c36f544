/*
 * Records where a spawn point lands. In a career game, the spawn location becomes the current map
 * node's spawn point, which tier-field sorting later starts from. Nothing is created in the
 * simulation.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.Game;
using Garvetix.Modes.Career;
using Garvetix.Ships.Blueprints;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships;
using Halfling.ObjectText;
using System.Collections.Generic;

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("SpawnPoint")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	class SpawnPointSpawner : SimObjectSpawner
	{
		protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID? obj, Ship ship, StasisSpawner stasisSpawner, int? stasisShipIndex)> spawned)
		{
			if (sim.Game.Mode is CareerGameModeManager gameMode)
				gameMode.GetMapNodeData(sim.MapNode).SpawnPoint = loc;

			// Appends an entry with no object, ship or stasis data, so this spawn still counts as
			// one result.
			spawned.Add((null, null!, null!, null));
		}
	}
}
