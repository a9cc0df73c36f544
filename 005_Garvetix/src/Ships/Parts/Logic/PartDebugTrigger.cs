/*
 * Raises Triggered each time the TRIGGER button in the expanded debug GUI is pressed, so that
 * components listening to it can be exercised by hand.
 */
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DebugTrigger")]
[ReflectivePortableHashing(Explicit = true)]
class PartDebugTriggerRules : PartComponentRules {

	public override PartComponent CreateComponent() {
		return new PartDebugTrigger(this);
	}
}

class PartDebugTrigger : PartComponent, IPartComponentTrigger {

	public event EventHandler<EventArgs> Triggered;

	public PartDebugTrigger(PartDebugTriggerRules rules) : base(rules) {
	}

	public override void DoExpandedDebugGui(QuickGui gui) {
		if (gui.Button("TRIGGER")) {
			Triggered?.Invoke(this, EventArgs.Empty);
		}
	}
}
