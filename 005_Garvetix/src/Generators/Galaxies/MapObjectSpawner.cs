/*
 * Base for spawners that put a single object on the map at a location. It holds the serialized
 * placement settings and a location check. Each subclass builds and registers the object in
 * SpawnObject.
 */
using System;
using System.Linq;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[SerialBaseType(Explicit = true)]
[TrackMultipleReferences]
internal abstract partial class MapObjectSpawner : GalaxySpawner
{
    [Serialize(Optional = true), Editable]
    public bool IsLightSource;
    [Serialize(Optional = true), Editable]
    public float LightHeight;
    [Serialize(Optional = true), Editable]
    public bool HasOrbit;

    [Serialize(Optional = true), Editable]
    public Range<int> Count = 1;
    [Serialize(Optional = true), Editable]
    public Range<float> Distance = 0.0f;
    [Serialize(Optional = true), Editable]
    public float MinDistFromOtherObjects = 1.0f;

    [Serialize(Optional = true), Editable]
    public GalaxySpawner[] SubSpawners;

    protected MapObjectSpawner(GenericSerialReader reader)
        : base(reader)
    { }

    /// <summary>
    /// A spot is accepted only if its hex already has a cell and no map object lies strictly closer
    /// than MinDistFromOtherObjects. Squared distances are compared. For example, with the default
    /// 1.0, an object 0.9 away rejects the spot and one exactly 1.0 away does not.
    /// </summary>
    private bool ValidateSpawnLoc(MapRoot map, Vector2 loc)
    {
        var hex = HHex.FromPoint(ref loc);
        if (!map.HexGrid.HasCellAt(hex)) { return false; }
        return !map.Objects.Any(obj => obj.Location.DistanceSquaredTo(ref loc) < MinDistFromOtherObjects.Squared());
    }

    protected abstract void SpawnObject(MapRoot map, Rand rand, Vector2 loc, Vector3 lightSource, Vector2? orbitsAround);
}
