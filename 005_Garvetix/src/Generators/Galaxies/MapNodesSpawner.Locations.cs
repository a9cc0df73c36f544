using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies
{
    internal partial class MapNodesSpawner
    {
        /// <summary>
        /// How many places are tried for a node before the last one is taken anyway.
        /// </summary>
        private const int MaxLocationAttempts = 100;

        [GenericConstructor]
        protected MapNodesSpawner(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// The first node goes at the map's origin; every later one at a Distance from a random
        /// node already placed, in a random direction, at a place that passes the noise and
        /// spacing checks.
        /// </summary>
        private Vector2 GetNodeLocation(MapRoot map, Rand rand, uint perlinSeed)
        {
            if (map.Nodes.NodeCount == 0)
                return Vector2.Zero;

            var loc = Vector2.Zero;
            for (int attempt = 0; attempt < MaxLocationAttempts; attempt++)
            {
                var from = map.Nodes.GetRandomNode(rand).Location;
                loc = from + Vector2.FromAngle(rand.Direction()) * rand.Single(Distance);
                if (ValidateNodeLocation(map, loc, perlinSeed))
                    break;
            }
            return loc;
        }
    }
}
