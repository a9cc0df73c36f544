using System;
using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true)]
[TrackMultipleReferences]
[ReflectiveEditing(Explicit = true)]
internal abstract class GalaxySpawner
{
    public GalaxyGenerator Generator { get; }

    [Serialize(Optional = true), Editable]
    public float SpawnChance = 1.0f;

    /// <summary>
    /// For spawners without a reading constructor, whose members the serializer fills after
    /// creating them.
    /// </summary>
    protected GalaxySpawner()
    {
        // Only valid while the owning GalaxyGenerator's constructor is reading, since that is
        // where the custom object is set.
        Generator = SerialState.CurrentOperation.GetCustomObject<GalaxyGenerator>();
    }

    protected GalaxySpawner(GenericSerialReader reader)
        : this()
    {
        reader.ReflectiveRead(this);
    }

    public void Spawn(MapRoot map, Rand rand, SpawnInfo spawnInfo, Queue<KeyValuePair<GalaxySpawner, SpawnInfo>> spawnerQueue)
    {
        if (map == null) { throw new ArgumentNullException(nameof(map)); }
        if (rand == null) { throw new ArgumentNullException(nameof(rand)); }

        // A chance of zero or below always skips and one or above always spawns; values between
        // are compared with one roll of rand.Single().
        if (SpawnChance <= 0.0f || rand.Single() > SpawnChance) { return; }
        DoSpawn(map, rand, spawnInfo, spawnerQueue);
    }

    /// <summary>
    /// A spawner overrides this one or <see cref="DoSpawn(MapRoot, Rand, Action{MapNode})"/>.
    /// Spawners that place things around a parent's spawn point use this one and may queue
    /// further spawners; spawners working on the nodes of the whole map use the other, which
    /// this one calls by default.
    /// </summary>
    protected virtual void DoSpawn(MapRoot map, Rand rand, SpawnInfo spawnInfo, Queue<KeyValuePair<GalaxySpawner, SpawnInfo>> spawnerQueue)
    {
        DoSpawn(map, rand, null);
    }

    /// <summary>
    /// Spawns over the whole map; <paramref name="onNodeCreated"/>, when given, is called with
    /// each node the spawner creates.
    /// </summary>
    protected virtual void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
    {
        throw new NotSupportedException($"{GetType().Name} overrides neither DoSpawn.");
    }

    /// <summary>
    /// Context passed from a parent spawner to the spawners it enqueues.
    /// </summary>
    public struct SpawnInfo
    {
        public Vector2 Origin;
        public Vector3 LightSource;
        public Vector2 OrbitsAround;
    }
}
