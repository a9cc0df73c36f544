/*
 * Gives every node on the map random strengths for the factions defined in the game rules, keeping
 * only positive draws. When FactionStrengths is present, each faction draws from its own range and
 * factions missing from the table get nothing. Without the table, each faction draws from -1 to
 * +1.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;

namespace Garvetix.Generators.Galaxies
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "RandomNodeFactions")]
    [TrackMultipleReferences]
    [ReflectivePortableHashing(Explicit = true)]
    internal class RandomNodeFactionsSpawner : GalaxySpawner
    {
        [Serialize(Optional = true), PortableHash]
        public Dictionary<ID<FactionRules>, Range<float>> FactionStrengths;

        [Serialize(Optional = true), PortableHash]
        public bool GuaranteeFactions = true;

        /// <summary>
        /// Used when the spawner is read from serialized data.
        /// </summary>
        [Halfling.Serialization.Generic.GenericConstructor]
        protected RandomNodeFactionsSpawner(Halfling.Serialization.Generic.GenericSerialReader reader)
            : base(reader)
        {
        }

        protected override void DoSpawn(MapRoot map, Rand rand, Action<MapNode> onNodeCreated)
        {
            foreach (var node in map.Nodes)
            {
                // With GuaranteeFactions on, the draw repeats until the node has at least one
                // faction. If no listed range of a current faction can be positive, the draw is made
                // once.
                bool anyPositive = false;
                do
                {
                    foreach (var fRules in GameApp.Rules.Factions)
                    {
                        if (FactionStrengths != null)
                        {
                            if (FactionStrengths.TryGetValue(fRules.ID, out var strengths))
                            {
                                // Example: the range -0.5 to 1 can be positive; a draw of -0.2
                                // sets nothing, while a draw of 0.3 sets 0.3.
                                anyPositive |= strengths.Min > 0f || strengths.Max > 0f;
                                float strength = rand.Single(strengths);
                                if (strength > 0f)
                                    node.SetFactionStrength(fRules.ID, strength);
                            }
                        }
                        else
                        {
                            anyPositive = true;
                            // Negative draws are discarded, so each faction is left off some
                            // nodes.
                            float strength = rand.Single(-1, +1);
                            if (strength > 0f)
                                node.SetFactionStrength(fRules.ID, strength);
                        }
                    }
                }
                while (GuaranteeFactions && anyPositive && node.FactionStrengths.Count == 0);
            }
        }
    }
}
