/*
 * Four float weights loaded from serialized rules, all included in the portable hash.
 * PenaltyPerDistance is optional and stays 0 when the data omits it.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Ammo
{
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class AmmoConsumerPriorities
  {
    [Serialize]
    [PortableHash]
    public float Low;
    [Serialize]
    [PortableHash]
    public float High;
    [Serialize]
    [PortableHash]
    public float Empty;
    [Serialize(Optional = true)]
    [PortableHash]
    public float PenaltyPerDistance;
  }
}
