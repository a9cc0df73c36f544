using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Modes.Career.Encounter
{
	/// <summary>
	/// Places an encounter trigger at each spawn location: a circle of the sector's trigger radius,
	/// handed to the career sim's <see cref="EncounterManager"/>, which rolls the encounter it holds.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType("EncounterTrigger")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	class EncounterTriggerSpawner : SimObjectSpawner
	{
		protected override void DoSpawn(SimRoot sim, Rand rand, int wholeSpawnSeed, int index, int totalCount, object spawnData, Vector2 loc, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects, float areaRadius, bool loadInstantly, List<(ObjectID? obj, Ship ship, StasisSpawner stasisSpawner, int? stasisShipIndex)> spawned)
		{
			var encounters = ((CareerSimModeManager)sim.Mode).Encounters;
			encounters.AddTrigger(new EncounterTrigger(new Circle(loc, encounters.Rules.TriggerRadius)));

			// Like the spawn point, no object is made, but the spawn still gives one entry.
			spawned.Add((null, null!, null!, null));
		}
	}
}
