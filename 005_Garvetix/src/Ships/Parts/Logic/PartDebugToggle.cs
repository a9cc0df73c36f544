/*
 * Exposes an on/off toggle that is flipped from a debug GUI button; ToggleChanged fires only when
 * the value actually changes.
 */
using Garvetix.Ships.Buffs;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DebugToggle")]
[ReflectivePortableHashing(Explicit = true)]
class PartDebugToggleRules : PartComponentRules {

	[Serialize(Optional = true)] public bool DefaultToggle;

	public override PartComponent CreateComponent() {
		return new PartDebugToggle(this);
	}
}

class PartDebugToggle : PartComponent, IPartComponentToggle {
	
	public event EventHandler<EventArgs> ToggleChanged;

	private bool p_isToggleOn;
	public bool IsToggleOn {
		get => p_isToggleOn;
		private set {
			if (value != p_isToggleOn) {
				p_isToggleOn = value;
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// There is no pending state here, so the anticipated value is simply the current one.
	/// </summary>
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	public PartDebugToggle(PartDebugToggleRules rules) : base(rules) {
		// Set before any handler can subscribe, so the default reaches no listener.
		IsToggleOn = rules.DefaultToggle;
	}

	public override void DoExpandedDebugGui(QuickGui gui) {
		IsToggleOn = gui.ToggleButton(ToggleButton.Style.DEFAULT, "Toggle On", IsToggleOn);
	}
}
