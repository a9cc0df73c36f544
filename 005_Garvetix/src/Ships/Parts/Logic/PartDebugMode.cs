/*
 * Exposes an integer mode that a developer edits by hand from the expanded debug GUI; each edit
 * that changes the value raises ModeChanged.
 */
using Garvetix.Ships.Buffs;
using Halfling.Developer.Editing;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DebugMode")]
[ReflectivePortableHashing(Explicit = true)]
class PartDebugModeRules : PartComponentRules {

	[Serialize(Optional = true)] public int DefaultMode;

	public override PartComponent CreateComponent() {
		return new PartDebugMode(this);
	}
}

class PartDebugMode : PartComponent, IPartComponentMode {

	public event EventHandler<EventArgs> ModeChanged;

	private int p_mode;
	public int Mode {
		get => p_mode;
		private set {
			if (value != p_mode) {
				p_mode = value;
				ModeChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public PartDebugMode(PartDebugModeRules rules) : base(rules) {
		// No handler can be attached during construction, so this first assignment reaches no
		// listener.
		Mode = rules.DefaultMode;
	}

	public override void DoExpandedDebugGui(QuickGui gui) {
		using (gui.InlineSmallLabelLayout("<white>Mode:</white> ")) {
			Mode = gui.Int32EditField(Mode);
		}
	}
}
