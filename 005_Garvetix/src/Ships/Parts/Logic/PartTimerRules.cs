/*
 * Serializable Timer rules: a buffable duration; whether the timer starts on its own, repeats, or
 * fires Triggered when it starts; optional IDs of trigger components that start, stop or reset it;
 * and an optional duration used by the reset trigger in place of Duration.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Timer")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartTimerRules : OperationalPartComponentRules
{
	[Serialize]
	[PortableHash]
	public BuffableTime Duration;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool AutoStart;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool Repeats;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? StartTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? StopTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? ResetTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat? DurationAfterResetTrigger;

	[Serialize(Optional = true)]
	[PortableHash]
	public bool TriggerWhenStarted;

	public override PartComponent CreateComponent()
	{
		return new PartTimer(this);
	}
}
