/*
 * Serialized settings that create a PartBuffableValue component. The value defaults to 1 and also
 * holds whether, and by which buff type, it can be buffed.
 */
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Buffs {
  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "BuffableValue")]
  class PartBuffableValueRules : PartComponentRules {

    public override PartComponent CreateComponent() {
      return new PartBuffableValue(this);
    }

    [Serialize(Optional = true)]
    [PortableHash]
    public BuffableFloat Value = 1f;
  }
}
