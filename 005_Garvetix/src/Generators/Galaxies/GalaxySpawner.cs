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

    protected GalaxySpawner(GenericSerialReader reader)
    {
        // Only valid while the owning GalaxyGenerator's constructor is reading, since that is
        // where the custom object is set.
        Generator = SerialState.CurrentOperation.GetCustomObject<GalaxyGenerator>();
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

    protected abstract void DoSpawn(MapRoot map, Rand rand, SpawnInfo spawnInfo, Queue<KeyValuePair<GalaxySpawner, SpawnInfo>> spawnerQueue);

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
