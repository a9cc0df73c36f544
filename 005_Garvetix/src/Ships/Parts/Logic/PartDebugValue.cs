/*
 * Exposes a float value that is edited from the expanded debug GUI, raising ValueChanged when an
 * edit changes it.
 */
using Garvetix.Ships.Buffs;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DebugValue")]
[ReflectivePortableHashing(Explicit = true)]
class PartDebugValueRules : PartComponentRules {

	[Serialize(Optional = true)] public float DefaultValue;

	public override PartComponent CreateComponent() {
		return new PartDebugValue(this);
	}
}

class PartDebugValue : PartComponent, IPartComponentValue {

	public event EventHandler<EventArgs> ValueChanged;

	private float p_value;
	public float Value {
		get => p_value;
		private set {
			// Equals, unlike !=, treats NaN as equal to NaN, so entering NaN over NaN raises
			// nothing.
			if (!value.Equals(p_value)) {
				p_value = value;
				ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public PartDebugValue(PartDebugValueRules rules) : base(rules) {
		Value = rules.DefaultValue;
	}

	public override void DoExpandedDebugGui(QuickGui gui) {
		using (gui.InlineSmallLabelLayout("<white>Value:</white> ")) {
			Value = gui.SingleEditField(Value);
		}
	}
}
