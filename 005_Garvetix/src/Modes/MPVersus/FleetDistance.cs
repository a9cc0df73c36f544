/*
 * Describes one fleet distance option; only Distance is marked for portable hashing, while the
 * name key and optional default flag are only serialized.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct FleetDistance
    {
        [Serialize, PortableHash]
        public float Distance;

        [Serialize]
        public string NameFmtKey;

        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
