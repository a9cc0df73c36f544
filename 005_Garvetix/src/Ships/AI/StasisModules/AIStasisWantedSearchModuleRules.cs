/*
 * Settings for the wanted-search stasis module, serialized under "WantedSearch". They have the
 * same speed and doodad-avoidance fields as the follow-fleet-leader rules.
 */
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("WantedSearch")]
    [ReflectivePortableHashing(Explicit = true)]
    class AIStasisWantedSearchModuleRules : AIStasisModuleRules
    {
        /// <summary>
        /// Required; the two avoidance fields below are optional.
        /// </summary>
        [Serialize, PortableHash]
        public float DefaultStasisSpeed;

        [Serialize(Optional = true), PortableHash]
        public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;

        [Serialize(Optional = true), PortableHash]
        public float AvoidableDoodadBuffer;

        /// <summary>
        /// Every module built here shares this rules instance.
        /// </summary>
        public override AIStasisModule CreateModule(AIParameters parameters)
        {
            return new AIStasisWantedSearchModule(this);
        }
    }
}
