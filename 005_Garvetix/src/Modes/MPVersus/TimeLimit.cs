/*
 * Describes one time limit option in seconds; only Seconds is marked for portable hashing, while
 * the name key and optional default flag are serialized.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct TimeLimit
    {
        [Serialize, PortableHash]
        public float Seconds;

        [Serialize]
        public string NameFmtKey;

        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
