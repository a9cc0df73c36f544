/*
 * Marks out each configured faction's territory on an already-built galaxy map, then tops up
 * weakly held nodes with an optional remainder faction. DoSpawn gets one starting location per
 * FactionSpawnRules from GetFactionLocations. It grows each faction outward from the node nearest
 * that point, with strength fading in search order. Only after every faction is placed does it run
 * the remainder pass, so that pass sees the final strength sums.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Galaxies
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Factions")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    internal partial class FactionsSpawner : GalaxySpawner
    {
        [Serialize, PortableHash]
        public FactionSpawnRules[] Factions;

        [Serialize(Optional = true), PortableHash]
        public ID<FactionRules>? RemainderFaction;
        /// <summary>
        /// A node whose faction strengths sum to at least this value is left alone by the remainder
        /// pass; below it, the remainder faction receives the shortfall.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float RemainderFactionThreshold = 0.5f;
        [Serialize(Optional = true), PortableHash]
        public float MinRemainderFactionStrength;

        [Serialize(Optional = true), PortableHash]
        public int AvoidIterations = 10;

        protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
        {
            var factionLocations = GetFactionLocations(map, rand);

            foreach (var fsr in Factions)
            {
                // The location is looked up by the rules object itself, not by faction ID.
                var loc = factionLocations[fsr];
                SpawnFaction(map, loc, fsr);
            }

            SpawnRemainderFaction(map);
        }

        private void SpawnFaction(MapRoot map, Vector2 startingLoc, FactionSpawnRules fsr)
        {
            var node = map.Nodes.GetNodeClosestTo(startingLoc);
            // Territory is a share of the whole map, rounded up: 100 nodes at ratio 0.05 gives an
            // area of 5 nodes.
            int areaSize = (int)Mathx.Ceiling(map.Nodes.NodeCount * fsr.TerritoryRatio);
            int strengthIntegerIndex = areaSize;

            foreach (var (curNode, _) in map.Nodes.SearchAllNodesFrom(node))
            {
                // Strength falls with visit order. With areaSize 5 and exponent 1 the visited
                // nodes get 1, 0.8, 0.6, 0.4 and 0.2, while exponent 2 gives 1, 0.64, 0.36, 0.16
                // and 0.04. Values below MinFactionStrength are not set but still use up a place
                // in the area.
                float factionStrength = Mathx.Pow((float)strengthIntegerIndex / areaSize, fsr.FactionStrengthExponent);
                if (factionStrength >= fsr.MinFactionStrength)
                    curNode.SetFactionStrength(fsr.FactionID, factionStrength);

                // Stops after areaSize nodes. With areaSize 0 the first ratio is 0/0, and the NaN
                // result fails the strength test, so the loop ends at once having set nothing.
                if (--strengthIntegerIndex <= 0)
                    break;
            }
        }

        private void SpawnRemainderFaction(MapRoot map)
        {
            if (RemainderFaction is not ID<FactionRules> remainder)
                return;

            foreach (var node in map.Nodes)
            {
                float strengthSum = node.FactionStrengths.Values.Sum();
                if (strengthSum >= RemainderFactionThreshold)
                    continue;

                // Example: threshold 0.5 and an existing sum of 0.2 give the remainder faction
                // 0.3, unless 0.3 is below MinRemainderFactionStrength.
                float remainderFactionStrength = RemainderFactionThreshold - strengthSum;
                if (remainderFactionStrength < MinRemainderFactionStrength)
                    continue;

                node.SetFactionStrength(remainder, remainderFactionStrength);
            }
        }

        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class FactionSpawnRules
        {
            [Serialize, PortableHash]
            public ID<FactionRules> FactionID;

            [Serialize, PortableHash]
            public float TerritoryRatio;
            [Serialize(Optional = true), PortableHash]
            public float MinFactionStrength;

            [Serialize(Optional = true), PortableHash]
            public float AvoidOtherFactionsStrength = 0.2f;
            [Serialize(Optional = true), PortableHash]
            public float AvoidEdgeStrength = 0.2f;
            [Serialize(Optional = true), PortableHash]
            public float FactionStrengthExponent = 1f;
        }
    }
}
