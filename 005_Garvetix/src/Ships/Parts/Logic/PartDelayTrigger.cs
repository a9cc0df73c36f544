/*
 * Re-raises another trigger's event after a buffable delay, keeping one countdown for each pending
 * firing so that overlapping triggers each fire in turn. Pending delays live in a serialized list.
 * The countdown handler is hooked to the ship's parts fixed update only while that list is
 * non-empty. Operational state is checked when a delay expires, not when it is queued, so a firing
 * that expires while the component is non-operational is dropped.
 */
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DelayTrigger")]
[ReflectivePortableHashing(Explicit = true)]
class PartDelayTriggerRules : OperationalPartComponentRules {

	[PortableHash]
	[Serialize] public ID<PartComponentRules> Trigger;

	[PortableHash]
	[Serialize] public BuffableTime Delay;

	public override PartComponent CreateComponent() {
		return new PartDelayTrigger(this);
	}
}

class PartDelayTrigger : OperationalPartComponent, IPartComponentTrigger {

	private IPartComponentTrigger _trigger;

	public event EventHandler<EventArgs> Triggered;

	public new PartDelayTriggerRules Rules { get; }

	public override bool HasSaveState => true;

	[Serialize(Optional = true, ReadContentOnly = true)]
	private List<Time> _delays = new List<Time>();

	public PartDelayTrigger(PartDelayTriggerRules rules) : base(rules) {
		Rules = rules;
		// One stored delegate is used for every subscribe and unsubscribe of the countdown.
		_onCountdown = OnCountdown;
	}

	protected sealed override void OnAddedToPart2(Part part) {
		_trigger = part.GetComponent<IPartComponentTrigger>(Rules.Trigger);
		_trigger.Triggered += OnTriggered;
	}

	protected sealed override void OnRemovedFromPart2(Part part) {
		if (_trigger != null) {
			_trigger.Triggered -= OnTriggered;
		}
		_trigger = null;
	}

	protected sealed override void OnPartAttached() {
		if (_delays.Count > 0) {
			Ship.Parts.BeforeFixedUpdate += _onCountdown;
		}
	}

	protected sealed override void OnPartDetaching() {
		if (_delays.Count > 0) {
			Ship.Parts.BeforeFixedUpdate -= _onCountdown;
		}
	}

	private void OnTriggered(object sender, EventArgs e) {
		if (Part == null) return;

		Time delay = Rules.Delay.GetValue(Part);
		// A zero or negative delay fires at once instead of being queued.
		if (delay > Time.Zero) {
			_delays.Add(delay);
			// Only the first pending entry subscribes, so there is one subscription however many
			// entries are queued.
			if (_delays.Count == 1) {
				Ship.Parts.BeforeFixedUpdate += _onCountdown;
			}
		}
		else if (IsOperational) {
			Triggered?.Invoke(this, EventArgs.Empty);
		}
	}

	private readonly EventHandler<FixedUpdateEventArgs> _onCountdown;
	private void OnCountdown(object sender, FixedUpdateEventArgs e) {
		int i = 0;
		while (i < _delays.Count) {
			var delay = _delays[i];
			// Example: with 0.05 and 0.2 pending and an interval of 0.1, the first expires and
			// fires and the second stays at 0.1. The index advances only past kept entries, since
			// a removal shifts the rest down.
			delay -= e.FixedUpdater.Interval;
			if (delay <= Time.Zero) {
				_delays.RemoveAt(i);
				if (IsOperational) {
					Triggered?.Invoke(this, EventArgs.Empty);
				}
			}
			else {
				_delays[i] = delay;
				i++;
			}
		}

		if (_delays.Count == 0) {
			Ship.Parts.BeforeFixedUpdate -= _onCountdown;
		}
	}
}
