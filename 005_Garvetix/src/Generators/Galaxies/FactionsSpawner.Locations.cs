using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Galaxies
{
    internal partial class FactionsSpawner
    {
        [GenericConstructor]
        protected FactionsSpawner(GenericSerialReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Where each faction's territory is centred: each starts at a random node, then for
        /// AvoidIterations rounds moves away from the other factions (by its AvoidOtherFactions
        /// strength, more the closer they are) and in from the edge of the map (by its AvoidEdge
        /// strength, more the farther out it is). The rules' order and one random draw per faction
        /// make the result the same for the same seed.
        /// </summary>
        private Dictionary<FactionSpawnRules, Vector2> GetFactionLocations(MapRoot map, Rand rand)
        {
            var locations = new Dictionary<FactionSpawnRules, Vector2>();
            if (Factions == null || Factions.Length == 0 || map.Nodes.NodeCount == 0)
                return locations;

            // The map's middle and reach: the mean of the node places and the farthest node from it.
            var center = Vector2.Zero;
            foreach (var node in map.Nodes)
                center += node.Location;
            center /= map.Nodes.NodeCount;
            float reach = 0;
            foreach (var node in map.Nodes)
                reach = Mathx.Max(reach, node.Location.DistanceTo(center));
            if (reach <= 0)
                reach = 1;

            foreach (var fsr in Factions)
                locations[fsr] = map.Nodes.GetRandomNode(rand).Location;

            for (int iteration = 0; iteration < AvoidIterations; iteration++)
            {
                var moved = new Dictionary<FactionSpawnRules, Vector2>();
                foreach (var fsr in Factions)
                {
                    var loc = locations[fsr];
                    var push = Vector2.Zero;
                    foreach (var other in Factions)
                    {
                        if (other == fsr)
                            continue;
                        var away = loc - locations[other];
                        var dist = away.Length;
                        // Two factions on one spot are pushed apart along a random direction.
                        if (dist <= 0)
                            away = Vector2.FromAngle(rand.Direction());
                        else
                            away /= dist;
                        push += away * (1 - Mathx.Min(dist / reach, 1)) * fsr.AvoidOtherFactionsStrength * reach;
                    }

                    var fromCenter = loc - center;
                    push -= fromCenter * (fromCenter.Length / reach) * fsr.AvoidEdgeStrength;

                    moved[fsr] = loc + push;
                }
                locations = moved;
            }

            return locations;
        }
    }
}
