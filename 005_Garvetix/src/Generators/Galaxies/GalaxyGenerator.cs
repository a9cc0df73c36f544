/*
 * Builds a galaxy map by running spawners from a first-in, first-out queue. The configured
 * top-level spawners go in first, each with a default SpawnInfo. Each dequeued spawner may add
 * further spawner/info pairs to the same queue, so child spawners run only after everything queued
 * before them. The loop ends once no spawner adds more.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Halfling.Developer.Editing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[TrackMultipleReferences]
internal class GalaxyGenerator
{
    [Serialize, Editable]
    public GalaxySpawner[] Spawners;

    [GenericConstructor]
    protected GalaxyGenerator(GenericSerialReader reader)
    {
        using var _ = SerialState.BeginOperation();
        // Registering this generator before ReflectiveRead lets spawners created during the read
        // fetch it in their constructors through GetCustomObject.
        SerialState.CurrentOperation.SetCustomObject(this);
        reader.ReflectiveRead(this);
    }

    public void Generate(MapRoot map, Rand rand)
    {
        if (map == null) { throw new ArgumentNullException(nameof(map)); }
        if (rand == null) { throw new ArgumentNullException(nameof(rand)); }

        var queue = new Queue<KeyValuePair<GalaxySpawner, GalaxySpawner.SpawnInfo>>();
        // A default SpawnInfo has all fields zeroed, so top-level spawners work around the point
        // (0,0).
        foreach (var spawner in Spawners) { queue.Enqueue(new(spawner, default)); }

        while (queue.Count > 0)
        {
            var (spawner, info) = queue.Dequeue();
            spawner.Spawn(map, rand, info, queue);
        }
    }
}
