using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Nebulas;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;

namespace Garvetix.Generators.Simulation;

/// <summary>
/// Where a spawner puts its objects: candidates drawn around the root location, and the spacing
/// rules each candidate must pass.
/// </summary>
internal abstract partial class SimObjectSpawner
{
    /// <summary>
    /// World units in a kilometre, for the area-based dynamic values.
    /// </summary>
    private const float UnitsPerKM = 1000f;

    /// <summary>
    /// The value a dynamic mode stands for: the distance from the parent to the grandparent or to
    /// the world centre, or the spawn area's size in square kilometres or its radius in
    /// kilometres. <paramref name="defaultValue"/> with no mode, or when the parents it needs are
    /// missing.
    /// </summary>
    protected static float GetDynamicValue(DynamicValueMode mode, List<SpawnedObject> parentTree, float areaRadius, float defaultValue)
    {
        switch (mode)
        {
            case DynamicValueMode.ParentToGrandparent:
                if (parentTree.Count < 2) return defaultValue;
                return parentTree[parentTree.Count - 1].Location.Center.DistanceTo(parentTree[parentTree.Count - 2].Location.Center);
            case DynamicValueMode.ParentToWorldCenter:
                if (parentTree.Count < 1) return defaultValue;
                return parentTree[parentTree.Count - 1].Location.Center.Length;
            case DynamicValueMode.AreaSquareKM:
                return Mathx.Pi * (areaRadius / UnitsPerKM).Squared();
            case DynamicValueMode.AreaRadiusKM:
                return areaRadius / UnitsPerKM;
            default:
                return defaultValue;
        }
    }

    /// <summary>
    /// A place at a Distance (times the distance multiplier, plus the extra distance) from the
    /// root, in a direction within Angle. With SpawnsPerSlice the arc is cut into equal slices,
    /// one for every SpawnsPerSlice objects in turn, each kept SpawnSlicePadding (a share of the
    /// slice) from its edges.
    /// </summary>
    protected virtual Vector2 GetCandidateLocation(
        SimRoot sim,
        int i,
        int totalCount,
        Rand rand,
        object spawnData,
        Vector2 rootLoc,
        float extraDist,
        Direction sliceOffset,
        List<SpawnedObject> parentTree,
        List<SpawnedObject> cousins,
        TempList<SpawnedObject> siblings,
        SpawnedObjectCollection spawnedObjects,
        float areaRadius)
    {
        float dist = rand.Single(Distance) * GetDynamicValue(MultiplyDistance, parentTree, areaRadius, 1f) + extraDist;

        float width = Angle.Width.Radians;
        float along;
        if (SpawnsPerSlice > 0 && totalCount > 0)
        {
            int sliceCount = (totalCount + SpawnsPerSlice - 1) / SpawnsPerSlice;
            float sliceWidth = width / sliceCount;
            float padding = Mathx.Clamp(SpawnSlicePadding, 0f, 0.5f);
            along = sliceWidth * (i / SpawnsPerSlice + padding + rand.Single() * (1 - 2 * padding));
        }
        else
        {
            along = rand.Single() * width;
        }

        Direction dir = Angle.NearEdge + along + sliceOffset;
        return rootLoc + Vector2.FromAngle(dir) * dist;
    }

    /// <summary>
    /// Whether a spawn's <paramref name="circle"/> keeps every spacing rule: its distance (edge to
    /// edge), orbit (distance from the root) and angle (round the root) from its siblings, its
    /// cousins and the tagged objects, and its distance from the nebula types named.
    /// </summary>
    protected virtual bool CheckLocation(
        SimRoot sim,
        Circle circle,
        Vector2 rootLoc,
        object spawnData,
        TempList<SpawnedObject> siblings,
        List<SpawnedObject> cousins,
        SpawnedObjectCollection spawnedObjects)
    {
        float orbit = circle.Center.DistanceTo(rootLoc);
        Direction dir = rootLoc.DirectionTo(circle.Center);

        bool keepsFrom(SpawnedObject so, float minDist, float minOrbitDist, Angle minAngle)
        {
            if (circle.Center.DistanceTo(so.Location.Center) - circle.Radius - so.Location.Radius < minDist)
                return false;
            if (Mathx.Abs(so.Location.Center.DistanceTo(rootLoc) - orbit) < minOrbitDist)
                return false;
            if (minAngle.Radians > 0 && rootLoc.DirectionTo(so.Location.Center).AngularDistanceTo(dir).Radians < minAngle.Radians)
                return false;
            return true;
        }

        foreach (var so in siblings)
            if (!keepsFrom(so, MinDistanceFromSiblings, MinDistanceFromSiblingOrbits, MinAngleFromSiblings))
                return false;
        foreach (var so in cousins)
            if (!keepsFrom(so, MinDistanceFromCousins, MinDistanceFromCousinOrbits, MinAngleFromCousins))
                return false;

        if (MinDistanceFromTags != null)
            foreach (var (tag, dist) in MinDistanceFromTags)
                foreach (var so in tagged(tag))
                    if (!keepsFrom(so, dist, float.NegativeInfinity, default))
                        return false;
        if (MinDistanceFromTagOrbits != null)
            foreach (var (tag, dist) in MinDistanceFromTagOrbits)
                foreach (var so in tagged(tag))
                    if (!keepsFrom(so, float.NegativeInfinity, dist, default))
                        return false;
        if (MinAngleFromTags != null)
            foreach (var (tag, angle) in MinAngleFromTags)
                foreach (var so in tagged(tag))
                    if (!keepsFrom(so, float.NegativeInfinity, float.NegativeInfinity, angle))
                        return false;
        // A maximum distance needs at least one tagged object that near.
        if (MaxDistanceFromTags != null)
            foreach (var (tag, dist) in MaxDistanceFromTags)
            {
                bool near = false;
                foreach (var so in tagged(tag))
                    if (circle.Center.DistanceTo(so.Location.Center) - circle.Radius - so.Location.Radius <= dist)
                    {
                        near = true;
                        break;
                    }
                if (!near)
                    return false;
            }

        if (MinDistanceFromNebulas != null)
            foreach (var (nebula, dist) in MinDistanceFromNebulas)
                if (hasNebulaWithin(nebula, circle.Radius + dist))
                    return false;
        if (MaxDistanceFromNebulas != null)
            foreach (var (nebula, dist) in MaxDistanceFromNebulas)
                if (!hasNebulaWithin(nebula, circle.Radius + dist))
                    return false;

        return true;

        IEnumerable<SpawnedObject> tagged(ID<SimObjectSpawner> tag) =>
            spawnedObjects.TryGetValue(tag, out var list) ? list : System.Array.Empty<SpawnedObject>();

        bool hasNebulaWithin(ID<NebulaTypeRules> nebula, float radius)
        {
            using var tris = TempList<TriCoord>.Alloc();
            sim.Nebulas.GetApproxInside(new Circle(circle.Center, radius), tris);
            foreach (var tri in tris)
                if (sim.Nebulas[tri] == nebula)
                    return true;
            return false;
        }
    }
}
