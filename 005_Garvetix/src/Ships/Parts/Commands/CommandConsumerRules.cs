/*
 * Serialized settings for a command-consuming part: a required command point count, handed to the
 * CommandConsumer component it creates.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands {

  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [SerialDerivedType(TypeName = "CommandConsumer")]
  class CommandConsumerRules : OperationalPartComponentRules {

    [Serialize]
    [PortableHash]
    public int CommandPoints;

    public override PartComponent CreateComponent() {
      return new CommandConsumer(this);
    }
  }
}
