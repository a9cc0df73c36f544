/*
 * Describes one perimeter radius option; only Radius is marked for portable hashing, while the
 * name key and optional default flag are only serialized.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MPVersus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    internal struct PerimeterDistance
    {
        [Serialize, PortableHash]
        public float Radius;

        [Serialize]
        public string NameFmtKey;

        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
