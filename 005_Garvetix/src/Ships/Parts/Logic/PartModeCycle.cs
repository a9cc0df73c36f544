/*
 * Steps an integer mode up or down within a configured range in response to two optional trigger
 * components. It wraps at either end unless Clamp is set. The mode is serialized as save state and
 * raises ModeChanged only when its value actually changes.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ModeCycle")]
[ReflectivePortableHashing(Explicit = true)]
class PartModeCycleRules : PartComponentRules {

	[PortableHash]
	[Serialize(Optional = true)] public ID<PartComponentRules>? IncrementTrigger;

	[PortableHash]
	[Serialize(Optional = true)] public ID<PartComponentRules>? DecrementTrigger;

	[PortableHash]
	[Serialize(Optional = true)] public Range<int> ModeRange = new Range<int>(0, 1);

	[PortableHash]
	[Serialize(Optional = true)] public int? StartingMode;

	[PortableHash]
	[Serialize(Optional = true)] public bool Clamp;

	public override PartComponent CreateComponent() {
		return new PartModeCycle(this);
	}
}

class PartModeCycle : PartComponent, IPartComponentMode {

	private IPartComponentTrigger _incrementTrigger;
	private IPartComponentTrigger _decrementTrigger;

	public event EventHandler<EventArgs> ModeChanged;

	public new PartModeCycleRules Rules { get; }
	
	private int p_mode;
	[Serialize(Optional = true)] public int Mode {
		get => p_mode;
		set {
			if (value != p_mode) {
				p_mode = value;
				ModeChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public override bool HasSaveState => true;

	public PartModeCycle(PartModeCycleRules rules) : base(rules) {
		Rules = rules;
		// Without StartingMode the cycle begins at the minimum of the range.
		Mode = rules.StartingMode ?? rules.ModeRange.Min;
	}

	protected sealed override void OnAddedToPart(Part part) {
		// Each trigger is optional; if one is left unset, that direction is never stepped.
		if (Rules.IncrementTrigger.HasValue) {
			_incrementTrigger = part.GetComponent<IPartComponentTrigger>(Rules.IncrementTrigger.Value);
			_incrementTrigger.Triggered += OnIncremented;
		}

		if (Rules.DecrementTrigger.HasValue) {
			_decrementTrigger = part.GetComponent<IPartComponentTrigger>(Rules.DecrementTrigger.Value);
			_decrementTrigger.Triggered += OnDecremented;
		}
	}

	protected sealed override void OnRemovedFromPart(Part part) {
		if (_incrementTrigger != null) {
			_incrementTrigger.Triggered -= OnIncremented;
			_incrementTrigger = null;
		}

		if (_decrementTrigger != null) {
			_decrementTrigger.Triggered -= OnDecremented;
			_decrementTrigger = null;
		}
	}

	private void OnIncremented(object sender, EventArgs e) {
		// Example with a range of 0 to 2: a mode of 2 wraps to 0, or stays at 2 with Clamp. A mode
		// above the maximum, such as 5 from StartingMode, also jumps to the minimum.
		if (Mode < Rules.ModeRange.Max) {
			Mode += 1;
		}
		else if (!Rules.Clamp) {
			Mode = Rules.ModeRange.Min;
		}
	}

	private void OnDecremented(object sender, EventArgs e) {
		// Mirror of OnIncremented: at or below the minimum, the mode wraps to the maximum unless
		// Clamp is set.
		if (Mode > Rules.ModeRange.Min) {
			Mode -= 1;
		}
		else if (!Rules.Clamp) {
			Mode = Rules.ModeRange.Max;
		}
	}
}
