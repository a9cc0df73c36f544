/*
 * Describes a resource doodad that spawns as a loose nugget rather than a doodad object. Spawning
 * draws a quantity from the configured range and builds a nugget with the resource type, location,
 * rotation and object ID. It adds the nugget to the simulation's nugget collection and returns it.
 * Editor placement goes through a dedicated selection state.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Garvetix.Data;
using Halfling.Random;
namespace Garvetix.Simulation.Doodads;

[SerialDerivedType("Resource")]
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
class ResourceDoodadRules : DoodadRules {
    [Serialize, PortableHash]
    public ID<ResourceRules> ResourceType;
    public ResourceRules ResourceTypeRules => ResourceType.GetResourceRules();

    /// <summary>
    /// Optional, so data without this field keeps the default of 1, converted to a
    /// Range&lt;int&gt;.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<int> Quantity = 1;

    [GenericConstructor]
    public ResourceDoodadRules(GenericSerialReader reader, ProgressTracker pt) : base(reader, pt) {}

    public override bool CanSpawnIntoStasis(DoodadParameters parameters) {
        return false;
    }

    public override SimObject SpawnAt(
        SimRoot sim, Vector2 loc, Direction rot,
        Halfling.Random.Rand rand, DoodadParameters parameters,
        SpawnedObjectCollection spawnedObjects, byte[] savedData, bool loadInstantly, 
        ObjectID id = default, float scaleFactor = 1.0f, HashSet<ID<SimObjectSpawner>>? tags = null)
    {
        // Each spawn draws its own quantity from the seeded generator passed in.
        int quantity = rand.Int32(Quantity);
        Nugget nugget = new(ResourceType, quantity, loc, rot, id: id);
        // Registered before returning, so the caller gets an object the simulation already tracks.
        sim.Nuggets.AddNugget(nugget);
        return nugget;
    }

    public override ISelectionState CreateSpawnerSelectionState(GameRoot game) {
        return new PlaceResourceDoodadState(game, this);
    }
}
