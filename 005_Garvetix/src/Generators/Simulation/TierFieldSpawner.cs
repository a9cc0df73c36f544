/*
 * Registers a tier field. Each spawn adds its location to the career sim mode's tier field manager
 * as a field origin, which flags the origins for re-sorting before the next tier lookup.
 */
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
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
	[SerialDerivedType("TierField")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	class TierFieldSpawner : SimObjectSpawner
	{
		protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID? obj, Ship ship, StasisSpawner stasisSpawner, int? stasisShipIndex)> spawned)
		{
			// The cast assumes the sim runs in career mode; any other mode throws
			// InvalidCastException.
			TierFieldManager tierFields = ((CareerSimModeManager)sim.Mode).TierFields;
			tierFields.Add(loc);

			// Adds a placeholder entry with no object, ship or stasis data.
			spawned.Add((null, null!, null!, null));
		}
	}
}
