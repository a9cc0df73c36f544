using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Generators.Simulation;

partial class SpawnedObjectCollection
{
    /// <summary>
    /// The one object the search's mode picks among the tagged objects that pass its faction
    /// filters: the first or the latest spawned, the nearest to <paramref name="loc"/>, or a
    /// random one. False when none passes.
    /// </summary>
    public bool TryFindObject(SpawnedObjectSearch search, Vector2 loc, Rand rand, out SimSpawner.SpawnedObject result, IReadOnlyCollection<ID<FactionRules>>? enemyFactions = null) {
        if(search == null) throw new ArgumentNullException(nameof(search));
        result = null!;
        if(!TryGetValue(search.Tag, out var objects) || objects.Count == 0) return false;

        var passing = new List<SimSpawner.SpawnedObject>();
        foreach(var so in objects) {
            if(search.OnlyOpposingFactions) {
                if(enemyFactions == null) throw new InvalidOperationException("OnlyOpposingFactions was enabled but is unsupported in this context.");
                if(so.Faction is ID<FactionRules> faction && enemyFactions.Contains(faction)) continue;
            }
            if(search.OnlyFactions != null && so.Faction is ID<FactionRules> soFaction && !search.OnlyFactions.Contains(soFaction)) continue;
            passing.Add(so);
        }
        if(passing.Count == 0) return false;

        switch(search.Mode) {
            case SpawnedObjectSearchMode.First:
                result = passing[0];
                break;
            case SpawnedObjectSearchMode.Latest:
                result = passing[^1];
                break;
            case SpawnedObjectSearchMode.Nearest:
                result = passing[0];
                foreach(var so in passing)
                    if(loc.DistanceSquaredTo(so.Location.Center) < loc.DistanceSquaredTo(result.Location.Center)) result = so;
                break;
            case SpawnedObjectSearchMode.Random:
                result = passing[rand.Int32(0, passing.Count - 1)];
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return true;
    }

    /// <summary>
    /// The objects a multi-object search finds, with no place to measure from (as
    /// <see cref="FindObjects"/> from the world origin).
    /// </summary>
    public IEnumerable<SimSpawner.SpawnedObject> GetMultiSpawned(MultiSpawnedObjectSearch search, Rand rand)
        => FindObjects(search, Vector2.Zero, rand);
}
