/*
 * Serialized rules registered under the derived type name "CommandProvider"; CreateComponent
 * builds a CommandProvider bound to this rules instance.
 */
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Commands {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "CommandProvider")]
	[ReflectivePortableHashing(Explicit = true)]
	internal class CommandProviderRules : OperationalPartComponentRules {
		public override PartComponent CreateComponent() => new CommandProvider(this);
	}
}
