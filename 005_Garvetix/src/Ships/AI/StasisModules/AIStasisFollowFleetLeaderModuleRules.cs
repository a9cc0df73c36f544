/*
 * Settings for the follow-fleet-leader stasis module, serialized under "FollowFleetLeader", that
 * tune its movement toward the leader.
 */
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Ships.AI.StasisModules
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType("FollowFleetLeader")]
    [ReflectivePortableHashing(Explicit = true)]
    class AIStasisFollowFleetLeaderModuleRules : AIStasisModuleRules
    {
        /// <summary>
        /// Used only when AIParameters.StasisSpeed is null.
        /// </summary>
        [Serialize, PortableHash]
        public float DefaultStasisSpeed;

        /// <summary>
        /// Doodad tags given to MoveTowards as obstacles to steer around.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public HashSet<ID<SimObjectSpawner>> AvoidableDoodadTags;

        /// <summary>
        /// Clearance passed to MoveTowards together with AvoidableDoodadTags.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float AvoidableDoodadBuffer;

        public override AIStasisModule CreateModule(AIParameters parameters)
        {
            return new AIStasisFollowFleetLeaderModule(this);
        }
    }
}
