/*
 * Serialized rules registered under the type name "CommandToggle"; CreateComponent returns a new
 * CommandToggle tied to these rules.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CommandToggle")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class CommandToggleRules : PartComponentRules {
		public override PartComponent CreateComponent() => new CommandToggle(this);
	}
}
