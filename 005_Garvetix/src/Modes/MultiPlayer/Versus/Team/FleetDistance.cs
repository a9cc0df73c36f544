/*
 * Lobby option entries for team mode: a fleet separation distance or a perimeter radius, each with
 * a localization format key that renders the number and an optional default flag. Only the number
 * is part of the portable hash.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Versus.Team
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    struct FleetDistance
    {
        [Serialize, PortableHash]
        public float Distance;
        [Serialize]
        public string NameFmtKey;
        /// <summary>
        /// The config screen uses the first entry with IsDefault set, and First throws if no entry
        /// in the list has it.
        /// </summary>
        [Serialize(Optional = true)]
        public bool IsDefault;
    }

    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    struct PerimeterDistance
    {
        [Serialize, PortableHash]
        public float Radius;
        [Serialize]
        public string NameFmtKey;
        [Serialize(Optional = true)]
        public bool IsDefault;
    }
}
