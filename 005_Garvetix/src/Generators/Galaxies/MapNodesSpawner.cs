/*
 * Places a randomly sized set of map nodes one at a time and links each new node to nearby nodes
 * already on the map. Every new node is connected to each node within ConnectionRadius unless that
 * straight link would cross an existing connection. Links therefore only form toward nodes present
 * at that moment, and later nodes link back. The random draws come in a fixed order (the count,
 * the noise seed, then location, name and a 64-bit value per node), so the same Rand state yields
 * the same map.
 */
using Garvetix.GalaxyMap;
using Garvetix.Generators.Names;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

#pragma warning disable CS0169

namespace Garvetix.Generators.Galaxies
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "MapNodes")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    internal partial class MapNodesSpawner : GalaxySpawner
    {
        [Serialize, PortableHash, Editable]
        public Range<int> Count;
        [Serialize, PortableHash, Editable]
        public Range<float> Distance;
        [Serialize, PortableHash, Editable]
        public float ConnectionRadius;

        [Serialize(Optional = true), PortableHash, Editable]
        public PerlinNoise2D PerlinNoise;
        [Serialize(Optional = true), PortableHash, Editable]
        public Range<float> NoiseRange = new(0, float.MaxValue);

        [Serialize(Optional = true), Editable]
        public NameGenerator NameGenerator;

        protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
        {
            int count = rand.Int32(Count);
            // One noise seed for the whole pass keeps every node on a single noise field.
            uint perlinSeed = rand.UInt32();
            for (int i = 0; i < count; i++)
            {
                var loc = GetNodeLocation(map, rand, perlinSeed);
                var name = NameGenerator?.GenerateName(rand, 30);
                var node = new MapNode(map.Game, loc, name, rand.UInt64());
                map.Nodes.AddNode(node);

                foreach (var foundNode in map.Nodes.FindNodesWithin(new Circle(loc, ConnectionRadius)))
                {
                    // The new node is already in the map, so the radius search finds it too.
                    if (foundNode == node)
                        continue;

                    if (CheckOverlappingConnections(map, node, foundNode))
                        continue;

                    map.Nodes.AddConnection(node, foundNode);
                }

                onNodeCreated?.Invoke(node);
            }
        }

        private bool ValidateNodeLocation(MapRoot map, Vector2 loc, uint perlinSeed)
        {
            if (PerlinNoise != null)
            {
                float noiseVal = PerlinNoise.GetValue(loc, perlinSeed);
                if (noiseVal < NoiseRange.Min ||
                    noiseVal > NoiseRange.Max)
                {
                    return false;
                }
            }

            // Squared distances avoid a square root. With Distance.Min 2 the limit is 4, so a node
            // 1.5 away (2.25) rejects the spot, while one exactly 2 away does not.
            float minDistance2 = Distance.Min.Squared();

            foreach (var node in map.Nodes)
            {
                if (node.Location.DistanceSquaredTo(loc) < minDistance2)
                    return false;
            }
            return true;
        }

        private static bool CheckOverlappingConnections(MapRoot map, MapNode curNode, MapNode adjNode)
        {
            var region = new Segment(curNode.Location, adjNode.Location);

            foreach (var node in map.Nodes)
            {
                if (node == curNode || node == adjNode)
                    continue;

                foreach (var connected in node.Connections)
                {
                    // Links that share an endpoint with the new link are skipped, since segments
                    // meeting at a node touch there and could count as crossing.
                    if (connected == curNode || connected == adjNode)
                        continue;

                    if (region.IntersectsWith(new Segment(node.Location, connected.Location)))
                        return true;
                }
            }

            return false;
        }
    }
}
