/*
 * Spawner registered under the serial name "None" that places nothing: DoSpawn only appends an
 * entry whose fields are all null.
 */
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Generic;

#pragma warning disable CS1591

namespace Garvetix.Generators.Simulation
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "None")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	internal class NoneSpawner : SimObjectSpawner
	{
		protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object? spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID? obj, Ship ship, StasisSpawner stasisSpawner, int? stasisShipIndex)> spawned)
		{
			// The placeholder entry still grows the spawned list by one on each call, even though
			// nothing was created.
			spawned.Add((null, null, null, null));
		}
	}
}
