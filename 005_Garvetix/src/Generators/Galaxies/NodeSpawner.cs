/*
 * Places a map node at the given location and seeds it from rand. The light source is not used.
 */
using Garvetix.GalaxyMap;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies;

[SerialDerivedType(TypeName = "Node")]
[TrackMultipleReferences]
internal class NodeSpawner : MapObjectSpawner
{
    [GenericConstructor]
    protected NodeSpawner(GenericSerialReader reader)
        : base(reader)
    { }

    protected override void SpawnObject(MapRoot map, Rand rand, Vector2 loc, Vector3 lightSource, Vector2? orbitsAround)
    {
        // The orbit parent is the object that map.Objects returns for the orbit position. Without
        // an orbit position the node has no parent.
        var nodeOrbitsAround = orbitsAround.HasValue ? map.Objects[orbitsAround.Value] : null;
        var node = new MapNode(map.Game, loc, nodeOrbitsAround, rand.UInt64());
        map.Nodes.AddNode(node);
    }
}
