/*
 * Serialized and hashed settings for crew idlers, registered under the derived type name
 * "CrewIdler". CreateComponent builds a CrewIdler that keeps this rules object.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Crew
{
  [ReflectiveSerialization(Explicit = true)]
  [SerialDerivedType(TypeName = "CrewIdler")]
  [ReflectivePortableHashing(Explicit = true)]
  internal class CrewIdlerRules : PartComponentRules
  {
    [Serialize]
    [PortableHash]
    public int MaxCrew;
    [Serialize]
    [PortableHash]
    public float Buffer;

    public override PartComponent CreateComponent() => new CrewIdler(this);
  }
}
