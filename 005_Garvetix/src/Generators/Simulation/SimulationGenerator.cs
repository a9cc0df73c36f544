/*
 * Runs a configured list of spawners against a simulation. Generate first builds a tag-indexed
 * SpawnedObjectCollection, optionally filled from objects already in the simulation and from
 * caller-supplied circles. It then runs each spawner whose conditions pass. Every such spawner
 * gets the same root parent tree, cousin list, collection and batch and fleet counters, so what
 * one spawner records and numbers is visible to the ones after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Modes.Career.Map;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using System.Runtime;
using Garvetix.Modes.Career.Missions;

namespace Garvetix.Generators.Simulation;

[ReflectiveEditing(Explicit = true), ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
[TrackMultipleReferences]
class SimulationGenerator
{
	[Serialize, PortableHash, Editable]
	public SimSpawner[] Spawners;

	public void Generate(
        SimRoot sim
        ,Rand rand
        ,bool loadInstantly
        ,Vector2 rootLoc = default
        ,float areaRadius = 0f
        ,bool addExistingSpawnTags = false
        ,Dictionary<ID<SimObjectSpawner>, List<Circle>>? extraTagLocs = null
        ,HashSet<ID<SimSpawner.SpawnFlag>>? spawnFlags = null
    ) {
		if(sim == null) throw new ArgumentNullException(nameof(sim));
		if(rand == null) throw new ArgumentNullException(nameof(rand));

        // The parent tree starts with one radius-zero root object at rootLoc, so the root is the
        // last entry each spawner sees as its parent.
        var spawned = new List<SimSpawner.SpawnedObject>();
		spawned.Add(new SimSpawner.SpawnedObject(rootLoc));
		var cousins = new List<SimSpawner.SpawnedObject>();
		var spawnedObjects = new SpawnedObjectCollection();

		// Existing objects are registered before any spawner runs so that tag lookups can find
		// them; human player ships are also filed under the fixed player_ship tag besides their
		// own tags.
		if(addExistingSpawnTags) {
			foreach(var s in sim.Ships) {
				if(s.IsHumanPlayerShip)
                    CreateNewListInCollection(spawnedObjects, new ID<SimObjectSpawner>("player_ship"), s);

				if(s.Tags != null)
					foreach(var tag in s.Tags)
                        CreateNewListInCollection(spawnedObjects, tag, s);
			}

			foreach(var sp in sim.Stasis) {
				// Doodad stasis spawners get a circle sized by the doodad's spawn radius, while
				// ship stasis spawners are recorded as a point.
				if(sp is StasisDoodadSpawner dsp) {
					var circ = new Circle(dsp.Location, dsp.DoodadRules.SpawnRadius);
                    if(dsp.Tags != null) foreach(var tag in dsp.Tags) CreateNewListInCollection(spawnedObjects, tag, sp, circ);
				} else if(sp is StasisShipSpawner ssp) {
                    var circ = new Circle(ssp.Location, 0f);
                    if(ssp.Tags != null) foreach(var tag in ssp.Tags) CreateNewListInCollection(spawnedObjects, tag, sp, circ);
                }
			}

			foreach(var d in sim.Doodads) {
				var c = new Circle(d.Location, d.Rules.SpawnRadius);
				if(d.Tags != null)
					foreach(var tag in d.Tags) CreateNewListInCollection(spawnedObjects, tag, c);
			}
		}

		if(extraTagLocs != null) foreach(var (tag, list) in extraTagLocs) {
            if(!spawnedObjects.TryGetValue(tag, out var dict)) spawnedObjects.Add(tag, dict = new());
            foreach(var innerItem in list) {
                dict.Add(new(innerItem));
            }
		}

        // Both counters go by ref through every spawner, so numbering continues across spawners
        // instead of restarting at zero for each.
        uint nextBatchNum = 0, nextFleetNum = 0;
		foreach(var spawner in Spawners) {
			// With no Conditions the null-conditional gives null, which is not false, so that
			// spawner always spawns; parent index 0 and rootLoc describe the root parent.
			if(spawner.Conditions?.CheckConditions(sim, 0, rootLoc, spawnFlags) != false)
				spawner.Spawn(sim, rand, spawned, 0, ref nextBatchNum, ref nextFleetNum, loadInstantly, cousins, spawnedObjects, spawnFlags!, areaRadius);
		}
	}

    /// <summary>
    /// Each overload gets or creates the tag's list and appends to it, so repeated tags accumulate
    /// in call order; ship entries take their circle, ID and player index from the ship and carry
    /// no batch or fleet number.
    /// </summary>
    internal static void CreateNewListInCollection(SpawnedObjectCollection collection, ID<SimObjectSpawner> tag, Ship ship) {
        if(!collection.TryGetValue(tag, out var dict)) collection.Add(tag, dict = new());
        dict.Add(new(ship, null, null));
    }
    internal static void CreateNewListInCollection(SpawnedObjectCollection collection, ID<SimObjectSpawner> tag, StasisSpawner sp, Circle loc) {
        if(!collection.TryGetValue(tag, out var dict)) collection.Add(tag, dict = new());
        dict.Add(new(loc, stasisSpawner: sp));
    }
    internal static void CreateNewListInCollection(SpawnedObjectCollection collection, ID<SimObjectSpawner> tag, Circle c) {
        if(!collection.TryGetValue(tag, out var dict)) collection.Add(tag, dict = new());
        dict.Add(new(c));
    }
}
