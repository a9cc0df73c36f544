/*
 * Stores spawned objects per spawner tag, each list in the order its entries were added, and
 * answers searches over one tag. FindObject wraps TryFindObject and turns a miss into an
 * exception. FindObjects lazily yields entries from a tag's list in insertion order, reverse
 * order, nearest-first order or shuffled order. It applies faction filtering and an optional
 * restriction to a single batch and/or fleet. Nearest and Random work on a copy, so the stored
 * order that First and Latest rely on stays unchanged.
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
using Halfling.Geometry;
using Halfling.Random;
using System.Runtime;
using Garvetix.Modes.Career.Missions;

namespace Garvetix.Generators.Simulation;

partial class SpawnedObjectCollection : Dictionary<ID<SimObjectSpawner>, List<SimSpawner.SpawnedObject>>
{
    public Mission? PrevMission { get; set; }

    /// <summary>Throws, if none found.</summary>
    public SimSpawner.SpawnedObject FindObject(SpawnedObjectSearch search, Vector2 loc, Rand rand, IReadOnlyCollection<ID<FactionRules>>? enemyFactions = null) {
        if(search == null) throw new ArgumentNullException(nameof(search));
        if(TryFindObject(search, loc, rand, out var result, enemyFactions)) return result;
        throw new InvalidOperationException($"No objects exist yet matching search {search}.");
    }

    /// <summary>
    /// As an iterator method, the null check and every lookup run only when enumeration begins, not
    /// at the call, and the list is read as it stands at that point.
    /// </summary>
    public IEnumerable<SimSpawner.SpawnedObject> FindObjects(
        MultiSpawnedObjectSearch search
        ,Vector2 loc
        ,Rand rand
        ,IReadOnlyCollection<ID<FactionRules>>? enemyFactions = null
    ) {
        if(search == null) throw new ArgumentNullException(nameof(search));
        // A missing tag or an empty list yields an empty sequence rather than throwing.
        if(!TryGetValue(search.Tag, out var result) || result.Count == 0) yield break;

        var maxSqrDist = search.Distance.Squared();

        // Objects with no faction pass both filters. With OnlyOpposingFactions set, objects whose
        // faction is in enemyFactions are rejected, and a null enemyFactions throws when the first
        // candidate is checked.
        bool AssessCondition(SimSpawner.SpawnedObject so) {
            if(search.OnlyOpposingFactions) {
                if(enemyFactions == null) throw new InvalidOperationException("OnlyOpposingFactions was enabled but is unsupported in this context.");
                if(so.Faction is ID<FactionRules> faction && enemyFactions.Contains(faction)) return false;
            }
            if(search.OnlyFactions != null && so.Faction is ID<FactionRules> soFaction && !search.OnlyFactions.Contains(soFaction)) return false;
            return true;
        }

        switch(search.Mode) {
            case SpawnedObjectSearchMode.First: {
                // max caps how many entries are examined, not how many are yielded: with Max 3 and
                // five entries where the second fails a filter, only the first and third come
                // back.
                var max = Mathx.Min(result.Count, search.Max);
                uint? batchNum = null, fleetNum = null;
                for(int i=0; i < max; i++) {
                    var v = result[i];
                    if(!AssessCondition(v)) continue;
                    // The first accepted entry with a batch number pins the batch, and later
                    // entries from other batches or with none are skipped. The batch is pinned
                    // before the fleet check, so an entry that then fails that check still fixes
                    // it.
                    if(search.LimitToBatch) {
                        if(v.BatchNum is not uint batchNumV) continue;
                        if(batchNum is uint prevBatchNumV) { if(prevBatchNumV != batchNumV) continue; }
                        else batchNum = batchNumV;
                    }
                    if(search.LimitToFleet) {
                        if(v.FleetNum is not uint fleetNumV) continue;
                        if(fleetNum is uint prevFleetNumV) { if(prevFleetNumV != fleetNumV) continue; }
                        else fleetNum = fleetNumV;
                    }
                    yield return v;
                }
                break;
            }

            case SpawnedObjectSearchMode.Latest: {
                var max = Mathx.Min(result.Count, search.Max);
                uint? batchNum = null, fleetNum = null;
                for(int i=0; i < max; i++) {
                    // ^(i+1) walks from the end, so the most recently added entries come first.
                    var v = result[^(i+1)];
                    if(!AssessCondition(v)) continue;
                    if(search.LimitToBatch) {
                        if(v.BatchNum is not uint batchNumV) continue;
                        if(batchNum is uint prevBatchNumV) { if(prevBatchNumV != batchNumV) continue; }
                        else batchNum = batchNumV;
                    }
                    if(search.LimitToFleet) {
                        if(v.FleetNum is not uint fleetNumV) continue;
                        if(fleetNum is uint prevFleetNumV) { if(prevFleetNumV != fleetNumV) continue; }
                        else fleetNum = fleetNumV;
                    }
                    yield return v;
                }
                break;
            }

            case SpawnedObjectSearchMode.Nearest: {
                /// Make a copy of the list so the list itself isn't sorted.
                result = new(result);
                // Entries are ranked by squared distance from loc to each circle's center, which
                // orders them the same as true distance; List.Sort is not stable, so equally
                // distant entries may come in any order.
                result.Sort((a, b) => loc.SqrDist(a.Location.Center).CompareTo(loc.SqrDist(b.Location.Center)));
                
                var max = Mathx.Min(result.Count, search.Max);
                uint? batchNum = null, fleetNum = null;
                for(int i=0; i < max; i++) {
                    var v = result[i];
                    if(!AssessCondition(v)) continue;
                    if(search.LimitToBatch) {
                        if(v.BatchNum is not uint batchNumV) continue;
                        if(batchNum is uint prevBatchNumV) { if(prevBatchNumV != batchNumV) continue; }
                        else batchNum = batchNumV;
                    }
                    if(search.LimitToFleet) {
                        if(v.FleetNum is not uint fleetNumV) continue;
                        if(fleetNum is uint prevFleetNumV) { if(prevFleetNumV != fleetNumV) continue; }
                        else fleetNum = fleetNumV;
                    }
                    yield return v;
                }
                break;
            }

            case SpawnedObjectSearchMode.Random: {
                /// Make a copy of the list so the list itself isn't reordered.
                result = new(result);
                // Shuffling draws from rand, so the order depends on the generator's state and
                // advances it.
                rand.RandomizeOrder(result);

                var max = Mathx.Min(result.Count, search.Max);
                uint? batchNum = null, fleetNum = null;
                for(int i=0; i < max; i++) {
                    var v = result[i];
                    if(!AssessCondition(v)) continue;
                    if(search.LimitToBatch) {
                        if(v.BatchNum is not uint batchNumV) continue;
                        if(batchNum is uint prevBatchNumV) { if(prevBatchNumV != batchNumV) continue; }
                        else batchNum = batchNumV;
                    }
                    if(search.LimitToFleet) {
                        if(v.FleetNum is not uint fleetNumV) continue;
                        if(fleetNum is uint prevFleetNumV) { if(prevFleetNumV != fleetNumV) continue; }
                        else fleetNum = fleetNumV;
                    }
                    yield return v;
                }
                break;
            }

            // Any mode other than the four handled ones throws once enumeration reaches this
            // switch.
            default: throw new ArgumentOutOfRangeException();
        }
    }
}
