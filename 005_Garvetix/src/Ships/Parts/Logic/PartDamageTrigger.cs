/*
 * Raises Triggered when a single health change of the part removes an amount of health within a
 * buffable range, and only while the component is operational.
 */
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DamageTrigger")]
[ReflectivePortableHashing(Explicit = true)]
class PartDamageTriggerRules : OperationalPartComponentRules {

	[PortableHash]
	[Serialize(Optional = true)] public BuffableInt MinDamage = (BuffableInt)int.MinValue;

	[PortableHash]
	[Serialize(Optional = true)] public BuffableInt MaxDamage = (BuffableInt)int.MaxValue;

	public override PartComponent CreateComponent() {
		return new PartDamageTrigger(this);
	}
}

class PartDamageTrigger : OperationalPartComponent, IPartComponentTrigger {

	public event EventHandler<EventArgs> Triggered;

	public new PartDamageTriggerRules Rules { get; }

	public PartDamageTrigger(PartDamageTriggerRules rules) : base(rules) {
		Rules = rules;
	}

	protected sealed override void OnAddedToPart2(Part part) {
		part.HealthChanged += OnPartHealthChanged;
	}

	protected sealed override void OnRemovedFromPart2(Part part) {
		part.HealthChanged -= OnPartHealthChanged;
	}

	private void OnPartHealthChanged(Part part, int oldHealth, int newHealth) {
		// Positive for damage and negative for healing. Example: health going from 100 to 70 gives
		// 30. With the default bounds of int.MinValue and int.MaxValue, every change passes, heals
		// included.
		int damage = oldHealth - newHealth;
		if (IsOperational && damage >= Rules.MinDamage.GetValue(Part) && damage <= Rules.MaxDamage.GetValue(Part)) {
			Triggered?.Invoke(this, EventArgs.Empty);
		}
	}
}
