/*
 * Lobby option entry for the match time limit: seconds, which are portable-hashed, a display
 * format key and an optional default flag.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Versus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    struct TimeLimit
    {
        [Serialize, PortableHash]
        public float Seconds;
        [Serialize] public string NameFmtKey;
        [Serialize(Optional = true)] public bool IsDefault;
    }
}
