/*
 * Four float weights loaded from serialized rules, all included in the portable hash.
 * PenaltyPerDistance is optional and stays 0 when the data omits it.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Crew
{
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  internal class PartCrewPriorities
  {
    [Serialize]
    [PortableHash]
    public float First;
    [Serialize]
    [PortableHash]
    public float Additional;
    [Serialize]
    [PortableHash]
    public float Full;
    [Serialize(Optional = true)]
    [PortableHash]
    public float PenaltyPerDistance;
  }
}
