/*
 * Describes one victory condition option; only DestructionGoal is marked for portable hashing,
 * while the name key and optional default flag are only serialized.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct VictoryCondition
    {
        [Serialize, PortableHash]
        public float DestructionGoal;

        [Serialize]
        public string NameFmtKey;

        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
