/*
 * Places and spawns a group of simulation objects in two phases. The first phase finds root
 * locations, draws a count for each one and looks for a passing location for each object. Each
 * pick is added as a placeholder to the siblings, the cousins and the tag lists, so later picks
 * are checked against it. The placeholders are removed before the second phase. That phase calls
 * the subclass's DoSpawn for each position, records the results in the cousins and tag
 * collections, and runs any sub-spawners with the first result pushed onto parentTree.
 * Thread-static counters let nested spawners share a faction or allegiance until the last spawner
 * that asked for it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Modes.Career;
using Garvetix.Nebulas;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Simulation;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType(Explicit = true, ValueFieldName = "")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
internal abstract partial class SimObjectSpawner : SimSpawner
{
    /// <summary>
    /// Probability that a DoSpawn call spawns anything. At 0 or below, nothing spawns and no random
    /// number is drawn.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public float SpawnChance = 1.0f;

    /// <summary>
    /// Used only in Tag root mode: the most tagged locations that become roots, each used at most
    /// once.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public int ForEachRootMax = 1;

    /// <summary>
    /// Per-root object count range, scaled by MultiplyCount in GetCount.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<float> Count = 1;

    /// <summary>
    /// GetLocation tries Retries + 1 candidates before it gives up, so the default of 500 allows
    /// 501 tries.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public int Retries = 500;

    [Serialize(Optional = true), PortableHash]
    public float MinDistanceFromSiblings = float.NegativeInfinity;

    [Serialize(Optional = true), PortableHash]
    public float MinDistanceFromSiblingOrbits = float.NegativeInfinity;

    [Serialize(Optional = true), PortableHash]
    public Angle MinAngleFromSiblings = -Halfling.Geometry.Angle.ThreeSixty;

    [Serialize(Optional = true), PortableHash]
    public float MinDistanceFromCousins = float.NegativeInfinity;

    [Serialize(Optional = true), PortableHash]
    public float MinDistanceFromCousinOrbits = float.NegativeInfinity;

    [Serialize(Optional = true), PortableHash]
    public Angle MinAngleFromCousins = float.NegativeInfinity;

    /// <summary>
    /// Each object from this spawner is filed under every tag here, both as a placeholder during
    /// placement and permanently after it spawns.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public HashSet<ID<SimObjectSpawner>>? Tags;

    [Serialize(Optional = true), PortableHash]
    public DynamicValueMode MultiplyCount;

    [Serialize(Optional = true), PortableHash]
    public Range<float> Distance;

    /// <summary>
    /// If this arc is a full circle and SpawnsPerSlice is positive, a random slice offset is drawn
    /// for the whole call.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Arc Angle = Arc.ThreeSixty;

    [Serialize(Optional = true), PortableHash]
    public bool SortByDistanceToSpawnPoint;

    [Serialize(Optional = true), PortableHash]
    public RootLocationMode RootLocation;

    [Serialize(Optional = true), PortableHash]
    public ID<SimObjectSpawner>? RootLocationTag;

    [Serialize(Optional = true), PortableHash]
    public ID<SimObjectSpawner>? RootLocationFarthestFromTag;

    [Serialize(Optional = true), PortableHash]
    public DynamicValueMode MultiplyDistance;

    [Serialize(Optional = true), PortableHash]
    public DynamicValueMode AddDistance;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<SimObjectSpawner> tag, float dist)>? MinDistanceFromTags;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<SimObjectSpawner> tag, float dist)>? MaxDistanceFromTags;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<SimObjectSpawner> tag, float dist)>? MinDistanceFromTagOrbits;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<SimObjectSpawner> tag, Angle dist)>? MinAngleFromTags;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<NebulaTypeRules> nebula, float dist)>? MaxDistanceFromNebulas;

    [Serialize(Optional = true), PortableHash]
    public List<(ID<NebulaTypeRules> nebula, float dist)>? MinDistanceFromNebulas;

    [Serialize(Optional = true), PortableHash]
    public int SpawnsPerSlice;

    [Serialize(Optional = true), PortableHash]
    public float SpawnSlicePadding;

    /// <summary>
    /// Unlike the other settings, this one carries no PortableHash attribute, so it does not feed
    /// the portable hash.
    /// </summary>
    [Serialize(Optional = true)]
    public bool SuppressLocationAssertions;

    [Serialize(Optional = true), PortableHash]
    public SimSpawner[]? SubSpawners;

    /// <summary>
    /// When set, a random number of the sub-spawners that pass their conditions is kept for each
    /// spawned position.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public Range<int>? RandomSubSpawnerCount;

    [Serialize(Optional = true), PortableHash]
    public bool SynchronizeFactions;

    [Serialize(Optional = true), PortableHash]
    public bool SynchronizeAllegiance;

    /// <summary>
    /// Called once per placed position, in placement order or in spawn-point distance order. It
    /// adds each created object, ship or stasis entry to spawned, and each entry becomes one
    /// SpawnedObject.
    /// </summary>
    protected abstract void DoSpawn(
        SimRoot sim,
        Rand rand,
        int wholeSpawnSeed,
        int index,
        int totalCount,
        object spawnData,
        Vector2 loc,
        List<SpawnedObject> parentTree,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius,
        bool loadInstantly,
        List<(ObjectID? obj, Ship? ship, StasisSpawner? stasisSpawner, int? stasisShipIndex)> spawned);

    /// <summary>
    /// Thread-static, so nested spawners on one thread share it without crossing threads. This
    /// class only clears it, when the last synchronizing spawner on the thread finishes. It is
    /// protected so subclasses can read and set it.
    /// </summary>
    [ThreadStatic]
    protected static ID<FactionRules>? s_synchronizedFaction;

    /// <summary>
    /// Number of active spawners on this thread with SynchronizeFactions set. It is incremented on
    /// entry and decremented at the end of DoSpawn.
    /// </summary>
    [ThreadStatic]
    protected static int s_synchronizeFactionsCount;

    [ThreadStatic]
    protected static int? s_synchronizedAllegiance;

    [ThreadStatic]
    protected static int s_synchronizedAllegianceCount;

    protected sealed override void DoSpawn(
        SimRoot sim,
        Rand rand,
        List<SpawnedObject> parentTree,
        ref uint nextBatchNum,
        ref uint nextFleetNum,
        bool loadInstantly,
        List<SpawnedObject> cousins,
        SpawnedObjectCollection spawnedObjects,
        HashSet<ID<SpawnFlag>> spawnFlags,
        float areaRadius)
    {
        if (sim is null) throw new ArgumentNullException(nameof(sim));
        if (rand is null) throw new ArgumentNullException(nameof(rand));
        if (parentTree is null) throw new ArgumentNullException(nameof(parentTree));
        if (cousins is null) throw new ArgumentNullException(nameof(cousins));
        if (spawnedObjects is null) throw new ArgumentNullException(nameof(spawnedObjects));
        // The check on SpawnChance comes first, so a zero chance returns without drawing from
        // rand. That leaves the random sequence for later spawners unchanged.
        if (!(SpawnChance > 0.0f && rand.Single() <= SpawnChance))
            return;
        // The counters are raised only after the chance check passes, which keeps each increment
        // paired with the decrement at the end.
        if (SynchronizeFactions)
            s_synchronizeFactionsCount++;
        if (SynchronizeAllegiance)
            s_synchronizedAllegianceCount++;
        // Holds only this call's placeholders, so sibling spacing covers objects from this spawner
        // and not from others.
        using (TempList<SpawnedObject> siblings = TempList<SpawnedObject>.Alloc())
        {
            List<Vector2> rootLocs = GetRootLocations(RootLocation, sim, rand, parentTree, spawnedObjects);
            float extraDist = GetDynamicValue(AddDistance, parentTree, areaRadius, 0f);
            // A random rotation is drawn only for full-circle slicing. In every other case it is
            // zero and no random number is consumed.
            Direction sliceOffset = SpawnsPerSlice > 0 && Angle.Width == Halfling.Geometry.Angle.ThreeSixty ? rand.Direction() : Direction.Zero;
            // Drawn once per call, so every DoSpawn in this group receives the same seed.
            int wholeSpawnSeed = rand.Int32();
            List<(Vector2 loc, object spawnData, float radius)> rawSpawns = new List<(Vector2 loc, object spawnData, float radius)>();
            // Records each placeholder and the list it went into, so all of them can be taken out
            // before the real objects are created.
            List<(SpawnedObject so, List<SpawnedObject> from)> removeFromLists = new List<(SpawnedObject so, List<SpawnedObject> from)>();

            void addToLists(SpawnedObject so, List<SpawnedObject> to)
            {
                to.Add(so);
                removeFromLists.Add((so, to));
            }

            // Files a placeholder under each tag and records it for removal. A null or empty set
            // does nothing, and a missing tag list is created.
            void addToTagCollections(HashSet<ID<SimObjectSpawner>>? hashSet, SpawnedObject so)
            {
                if (hashSet is not null && hashSet.Count > 0)
                {
                    foreach (ID<SimObjectSpawner> tag in hashSet)
                    {
                        if (!spawnedObjects.TryGetValue(tag, out var list))
                            spawnedObjects.Add(tag, list = new List<SpawnedObject>());
                        addToLists(so, list);
                    }
                }
            }

            // Same as addToTagCollections but permanent. This is used for the real spawned
            // objects.
            void addToTags(HashSet<ID<SimObjectSpawner>>? tags, SpawnedObject so)
            {
                if (tags is not null && tags.Count > 0)
                {
                    foreach (ID<SimObjectSpawner> tag in tags)
                    {
                        if (!spawnedObjects.TryGetValue(tag, out var list))
                            spawnedObjects.Add(tag, list = new List<SpawnedObject>());
                        list.Add(so);
                    }
                }
            }

            foreach (Vector2 rootLoc in rootLocs)
            {
                // A new count is drawn for each root location. With Count 2..5 and a multiplier of
                // 1.5, each root gets between 3 and 8.
                int count = GetCount(sim, rand, parentTree, areaRadius);
                for (int i = 0; i < count; i++)
                {
                    object spawnData = GetSpawnData(sim, i, count, rand);
                    float radius = GetRadius(sim, rand, spawnData);
                    Vector2? maybeLoc = GetLocation(sim, i, count, rand, spawnData, radius, rootLoc, extraDist, sliceOffset, parentTree, cousins, siblings, spawnedObjects, areaRadius);
                    // When no passing location is found, the rest of this root's count is dropped
                    // and the loop moves on to the next root.
                    if (maybeLoc is not Vector2 loc)
                        break;
                    Circle circle = new Circle(loc, radius);
                    SpawnedObject so = new SpawnedObject(circle, null, null);
                    rawSpawns.Add((loc, spawnData, radius));
                    siblings.Add(so);
                    // The placeholder goes into cousins so that the next candidates, here and in
                    // other spawners sharing the list, are spaced from it.
                    cousins.Add(so);
                    removeFromLists.Add((so, cousins));
                    addToTagCollections(Tags, so);
                    addToTagCollections(GetExtraTags(spawnData), so);
                }
            }

            // Sorting after placement changes only the index and order given to DoSpawn, so the
            // positions nearest the career map node's spawn point are spawned first. Outside
            // career mode the placement order is kept.
            if (SortByDistanceToSpawnPoint && sim.Game.Mode is CareerGameModeManager gm)
            {
                Vector2 origin = gm.GetMapNodeData(sim.MapNode).SpawnPoint;
                rawSpawns.Sort((s1, s2) => s1.loc.DistanceSquaredTo(origin).CompareTo(s2.loc.DistanceSquaredTo(origin)));
            }

            // Placeholders carry no object, so they are removed before the real SpawnedObjects
            // take their place in cousins and the tag lists.
            foreach (var (so, from) in removeFromLists)
                from.Remove(so);
            // One batch number covers the whole call. Each position then takes its own fleet
            // number, which all objects from that DoSpawn share.
            uint batchNum = nextBatchNum++;
            for (int i = 0; i < rawSpawns.Count; i++)
            {
                (Vector2 loc, object? spawnData, float radius) = rawSpawns[i];
                using TempList<(ObjectID? obj, Ship? ship, StasisSpawner? stasisSpawner, int? stasisShipIndex)> spawned =
                    TempList<(ObjectID? obj, Ship? ship, StasisSpawner? stasisSpawner, int? stasisShipIndex)>.Alloc();
                DoSpawn(sim, rand, wholeSpawnSeed, i, rawSpawns.Count, spawnData!, loc, parentTree, spawnedObjects, areaRadius, loadInstantly, spawned);
                SpawnedObject? first = null;
                uint fleetNum = nextFleetNum++;
                foreach ((ObjectID? obj, Ship? ship, StasisSpawner? stasisSpawner, int? stasisShipIndex) in spawned)
                {
                    // Ships get their own SpawnedObject form. Everything else uses the placed
                    // circle, and Doodad is set when the object ID resolves to a doodad in the
                    // sim.
                    SpawnedObject so = ship is not null
                        ? new SpawnedObject(ship, batchNum, fleetNum)
                        : new SpawnedObject(new Circle(loc, radius), obj, stasisSpawner, batchNum, fleetNum, stasisShipIndex)
                        {
                            Doodad = obj is ObjectID doodadID ? sim[doodadID] as global::Garvetix.Simulation.Doodads.Doodad : null
                        };
                    // The first result becomes the parent for sub-spawners. If DoSpawn produced
                    // nothing, the sub-spawners are skipped.
                    first ??= so;
                    cousins.Add(so);
                    addToTags(Tags, so);
                    addToTags(GetExtraTags(spawnData), so);
                }
                if (SubSpawners is not null && first is not null)
                {
                    using (TempList<SpawnedObject> subSpawnerSiblings = TempList<SpawnedObject>.Alloc())
                    {
                        // Pushing first makes it the Parent root for the sub-spawners and the
                        // current parent their Grandparent. The pop at the end restores the tree.
                        parentTree.Add(first);
                        List<SimSpawner> spawners = new List<SimSpawner>(SubSpawners.Where(ss => ss.Conditions?.CheckConditions(sim, i, loc, spawnFlags) ?? true));
                        // Spawners are removed at random, weighted by the inverse of RandomWeight,
                        // until subCount remain. With weights 1 and 3 the removal weights are 1
                        // and 1/3, so the first is removed 75% of the time. A higher RandomWeight
                        // therefore means a spawner is more likely to be kept.
                        if (RandomSubSpawnerCount is Range<int> randCount)
                        {
                            using TempFloatRouletteWheel<SimSpawner> rw = TempFloatRouletteWheel<SimSpawner>.Alloc();
                            foreach (SimSpawner ss in SubSpawners)
                            {
                                if (ss.Conditions?.CheckConditions(sim, i, loc, spawnFlags) ?? true)
                                    rw.Add(ss, 1f / ss.RandomWeight);
                            }
                            int subCount = rand.Int32(randCount);
                            while (spawners.Count > subCount)
                                spawners.Remove(rw.RemoveRandom(rand).Object);
                        }
                        foreach (SimSpawner ss in spawners)
                            ss.Spawn(sim, rand, parentTree, i, ref nextBatchNum, ref nextFleetNum, loadInstantly, subSpawnerSiblings, spawnedObjects, spawnFlags, areaRadius);
                        parentTree.RemoveAt(parentTree.Count - 1);
                    }
                }
            }
            // When the count reaches zero the outermost synchronizing spawner is done, and the
            // shared value is cleared for the next group.
            if (SynchronizeAllegiance)
            {
                s_synchronizedAllegianceCount--;
                if (s_synchronizedAllegianceCount == 0)
                    s_synchronizedAllegiance = null;
            }
            if (SynchronizeFactions)
            {
                s_synchronizeFactionsCount--;
                if (s_synchronizeFactionsCount == 0)
                    s_synchronizedFaction = null;
            }
        }
    }

    /// <summary>
    /// Both ends of Count are multiplied by the dynamic value and rounded up before the draw. With
    /// Count 1..3 and a multiplier of 0.4, the draw runs from 1 to 2.
    /// </summary>
    protected virtual int GetCount(SimRoot sim, Rand rand, List<SpawnedObject> parentTree, float areaRadius)
    {
        float mult = GetDynamicValue(MultiplyCount, parentTree, areaRadius, 1.0f);
        int min = (int)Mathx.Ceiling(Count.Min * mult);
        int max = (int)Mathx.Ceiling(Count.Max * mult);
        return rand.Int32(min, max);
    }

    protected virtual object GetSpawnData(SimRoot sim, int i, int totalCount, Rand rand) => null!;

    protected virtual float GetRadius(SimRoot sim, Rand rand, object spawnData) => 0;

    /// <summary>
    /// Each candidate is built at radius 0 by default and checked against the root, the siblings,
    /// the cousins and the tags. The first candidate that passes is returned, and null is returned
    /// once the tries run out.
    /// </summary>
    protected virtual Vector2? GetLocation(
        SimRoot sim,
        int i,
        int totalCount,
        Rand rand,
        object spawnData,
        float radius,
        Vector2 rootLoc,
        float extraDist,
        Direction sliceOffset,
        List<SpawnedObject> parentTree,
        List<SpawnedObject> cousins,
        TempList<SpawnedObject> siblings,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius)
    {
        for (int retryNum = 0; retryNum <= Retries; retryNum++)
        {
            Vector2 loc = GetCandidateLocation(sim, i, totalCount, rand, spawnData, rootLoc, extraDist, sliceOffset, parentTree, cousins, siblings, spawnedObjects, areaRadius);
            if (CheckLocation(sim, new Circle(loc, radius), rootLoc, spawnData, siblings, cousins, spawnedObjects))
                return loc;
        }
        return null;
    }

    protected virtual HashSet<ID<SimObjectSpawner>>? GetExtraTags(object spawnData) => null;

    /// <summary>
    /// Returns the points that spawning is centred around. An empty list, as Tag mode gives when
    /// the tag has no objects, means nothing spawns.
    /// </summary>
    protected List<Vector2> GetRootLocations(RootLocationMode mode, SimRoot sim, Rand rand, List<SpawnedObject> parentTree, SpawnedObjectCollection spawnedObjects)
    {
        List<Vector2> rootLocs = new List<Vector2>();
        switch (mode)
        {
            case RootLocationMode.Parent:
                // The last entry of parentTree is the nearest ancestor, so that entry must exist.
                rootLocs.Add(parentTree[parentTree.Count - 1].Location.Center);
                break;
            case RootLocationMode.Grandparent:
                rootLocs.Add(parentTree[parentTree.Count - 2].Location.Center);
                break;
            case RootLocationMode.WorldCenter:
                rootLocs.Add(Vector2.Zero);
                break;
            case RootLocationMode.Tag:
                // Tag mode cannot run without a tag, so a missing setting throws instead of
                // returning no roots.
                ID<SimObjectSpawner> tag = RootLocationTag ?? throw new InvalidOperationException("If RootLocation is Tag then RootLocationTag must be specified.");
                if (spawnedObjects.TryGetValue(tag, out List<SpawnedObject>? objs) && objs.Count > 0)
                {
                    List<Vector2> locs = new List<Vector2>(objs.Select(so => so.Location.Center));
                    for (int i = 0; i < ForEachRootMax && locs.Count > 0; i++)
                    {
                        if (RootLocationFarthestFromTag is ID<SimObjectSpawner> farTag)
                        {
                            if (!spawnedObjects.TryGetValue(farTag, out List<SpawnedObject>? farObjs))
                                farObjs = new List<SpawnedObject>();
                            // Chooses the tagged location whose nearest far-tag object is farthest
                            // away. If no far-tag objects exist, a tagged location is picked at
                            // random instead.
                            if (farObjs.Count == 0)
                            {
                                rootLocs.Add(rand.RemoveElement(locs));
                                continue;
                            }
                            Vector2 best = locs.MaxBy(r => r.DistanceTo(farObjs.MinBy(o => o.Location.DistanceTo(r))!.Location))!;
                            rootLocs.Add(best);
                            // The chosen location is removed so that later iterations of
                            // ForEachRootMax pick different ones.
                            locs.Remove(best);
                        }
                        else
                            rootLocs.Add(rand.RemoveElement(locs));
                    }
                }
                break;
            case RootLocationMode.MinTierGate:
                if (sim.Game.Mode is not CareerGameModeManager gameMode)
                    throw new InvalidOperationException("Cannot use MinTierGate with game modes other than career mode.");
                // Picks the FTL gate whose destination node has the lowest minimum tier and uses
                // that gate's world centre.
                rootLocs.Add(FtlGate.GetGates(sim).MinBy(gate => gameMode.GetMapNodeData(gate.DestinationNode).TierRange!.Value.Min)!.DetWorldCenter);
                break;
            default:
                throw new Exception("Unknown RootLocation");
        }
        return rootLocs;
    }

    /// <summary>
    /// Chooses the input that GetDynamicValue uses to scale counts or distances. The calls here
    /// pass 1 for MultiplyCount and 0 for AddDistance as its last argument.
    /// </summary>
    public enum DynamicValueMode
    {
        None = 0,
        ParentToGrandparent = 1,
        ParentToWorldCenter = 2,
        AreaSquareKM = 3,
        AreaRadiusKM = 4,
    }

    /// <summary>
    /// Chooses where GetRootLocations centres each group. Only Tag mode can yield more than one
    /// root or none at all.
    /// </summary>
    public enum RootLocationMode
    {
        Parent = 0,
        Grandparent = 1,
        WorldCenter = 2,
        Tag = 3,
        MinTierGate = 4,
    }
}
