/*
 * Lobby option entry for the victory condition: the destruction goal passed into the match init,
 * which alone is portable-hashed, plus a display format key and an optional default flag.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.MultiPlayer.Versus
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    struct VictoryCondition
    {
        [Serialize, PortableHash]
        public float DestructionGoal;
        [Serialize] public string NameFmtKey;
        [Serialize(Optional = true)] public bool IsDefault;
    }
}
