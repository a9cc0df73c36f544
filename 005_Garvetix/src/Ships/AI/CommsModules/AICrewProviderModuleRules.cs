/*
 * Data-driven settings for the crew provider module, serialized under the "CrewProvider" tag. Each
 * new module built from them keeps this instance as its Rules.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.CommsModules
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("CrewProvider")]
    [ReflectivePortableHashing(Explicit = true)]
    class AICrewProviderModuleRules : AICommsModuleRules
    {
        /// <summary>
        /// Multiplied by the ship's TotalCrewCapacity and truncated to get the cap on the hire
        /// list.
        /// </summary>
        [Serialize, PortableHash]
        public float CrewForHireFraction;

        // <crew ratio, cost>
        [Serialize, PortableHash]
        public List<(float ratio, int cost)> CrewHireCostPerCrewRatio;

        /// <summary>
        /// Defaults to 1, which leaves an already whole cost unchanged when GetHireCost rounds it.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public int CrewHireCostRoundToMultiple = 1;

        public override AICommsModule CreateModule(AIParameters parameters)
        {
            return new AICrewProviderModule(this);
        }
    }
}
