/*
 * Settings for the exit-sector stasis module, serialized under "ExitSector". They have the same
 * fields as the follow-fleet-leader rules, where these values feed StasisSpawner.MoveTowards.
 */
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("ExitSector")]
    [ReflectivePortableHashing(Explicit = true)]
    class AIStasisExitSectorModuleRules : AIStasisModuleRules
    {
        /// <summary>
        /// Required, unlike the two avoidance fields below.
        /// </summary>
        [Serialize, PortableHash]
        public float DefaultStasisSpeed;

        [Serialize(Optional = true), PortableHash]
        public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;

        [Serialize(Optional = true), PortableHash]
        public float AvoidableDoodadBuffer;

        /// <summary>
        /// The module receives no destination here, so its DestinationID starts null.
        /// </summary>
        public override AIStasisModule CreateModule(AIParameters parameters)
        {
            return new AIStasisExitSectorModule(this);
        }
    }
}
