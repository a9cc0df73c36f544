/*
 * Holds the settings for a UI trigger, read under the type name "UITrigger". TriggerID is
 * required, and the other fields fall back to the defaults shown. AutoTrigger, when set, names a
 * trigger component on the same part whose firing also fires this one.
 */
using Garvetix.Data;
using Garvetix.Game;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "UITrigger")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartUITriggerRules : OperationalPartComponentRules
	{
		[Serialize]
		[PortableHash]
		public ID<PartTriggerGuiRules> TriggerID;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool RequiresCommand = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool AlwaysAllowInBuildMode = true;

		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? AutoTrigger;

		public override PartComponent CreateComponent()
		{
			return new PartUITrigger(this);
		}
	}
}
