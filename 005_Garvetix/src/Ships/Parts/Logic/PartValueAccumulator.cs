/*
 * Holds a float that builds up and decays over time and in response to events. On each fixed
 * update at order -25, it grows at AccumulationRate while the component is operational and its
 * toggle is on. Otherwise it steps toward BaseValue at DissipationRate. Trigger components can add
 * to it, step it toward the base, or set it directly. Every write is clamped by MinValue and
 * MaxValue, and ValueChanged fires only when the stored value actually changes.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Logic;

class PartValueAccumulator : OperationalPartComponent, IPartComponentValue
{
	public PartValueAccumulatorRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<PartValueAccumulatorRules>(base.Rules);
	}

	[Serialize(Optional = true)]
	public float Value
	{
		get => p_value;
		private set
		{
			// The value is clamped before the comparison. For example, with MaxValue 10, adding 2
			// to 9.5 stores 10 and raises the event; adding 2 again clamps to 10, which is equal,
			// so no event fires.
			value = ClampValue(value);
			if (value.Equals(this.p_value)) return;
			this.p_value = value;

			this.ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	/// <summary>
	/// Value is part of the part's saved state.
	/// </summary>
	public override bool HasSaveState => true;
	public event EventHandler<EventArgs>? ValueChanged;


	public PartValueAccumulator(PartValueAccumulatorRules rules) : base(rules)
	{
	}

	/// <summary>
	/// Update the current value based on the toggle state. The toggle state may determine 
	/// whether the part is accumulating or dissipating its current value. Also account for MinValue
	/// </summary>
	private void UpdateValue(Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
	{
		// The callback is registered only when a toggle exists.
		if (IsOperational && _accumulatingToggle!.IsToggleOn)
		{
			// For example, a rate of 5 with a 0.02 interval adds 0.1 per tick.
			var value = Rules.AccumulationRate.GetValue(Part) * (float)fixedUpdater.Interval;
			Value += value;
		}
		else
		{
			// This branch also runs while the part is non-operational, which happens when the
			// Dissipate behaviour keeps the callback registered.
			var value = Rules.DissipationRate.GetValue(Part) * (float)fixedUpdater.Interval;
			Value = Mathx.MoveToward(Value, Rules.BaseValue, value);
		}
	}

	private void OnAccumulationTriggered(object? sender, EventArgs eventArgs)
	{
		// Finds the first trigger rule whose ID matches the sender component's rules ID. It throws
		// if the sender is not a PartComponent or if no rule matches.
		PartValueAccumulatorRules.AccumulationTriggerRules _GetTriggerRules()
		{
			foreach (var triggerRules in Rules.AccumulationTriggers!)
			{
				if (sender is not PartComponent partComp) throw new InvalidOperationException();
				if (partComp.Rules.ID == triggerRules.Trigger) return triggerRules;
			}

			throw new InvalidOperationException();
		}

		var triggerRules = _GetTriggerRules();
		// The operational-state flags are checked first. The toggle-state flags are ignored when
		// the part has no toggle.
		if ((IsOperational && !triggerRules.AllowWhenOperational) ||
		    (!IsOperational && !triggerRules.AllowWhenNonOperational))
			return;
		if (_accumulatingToggle is not null && 
		    ((_accumulatingToggle.IsToggleOn && !triggerRules.AllowWhenOn) ||
		     (!_accumulatingToggle.IsToggleOn && !triggerRules.AllowWhenOff)))
			return;
		OperateTrigger(triggerRules);
	}

	private void OperateTrigger(PartValueAccumulatorRules.AccumulationTriggerRules triggerRules)
	{
		var value = triggerRules.Value.GetValue(Part);

		switch (triggerRules.Operation)
		{
			case PartValueAccumulatorRules.TriggerOperation.Accumulate:
				if (value == 0) return; // avoid the event overhead
				Value += value;
				break;
			case PartValueAccumulatorRules.TriggerOperation.Dissipate:
				if (value == 0) return; // avoid the event overhead
				Value = Mathx.MoveToward(Value, Rules.BaseValue, value);
				break;
			// Set has no zero shortcut, so 0 is a valid target; the setter still clamps it.
			case PartValueAccumulatorRules.TriggerOperation.Set:
				Value = value;
				break;
			default:
				// Throws on an enum value outside the three defined operations.
				throw new ArgumentOutOfRangeException();
		}
	}

	private float ClampValue(float value)
	{
		// Min is applied before Max, so Max wins when they conflict. With Min 5, Max 3 and a value
		// of 4, the result is 5 and then 3.
		if (Rules.MinValue is { } minValue)
			value = Mathx.Max(minValue.GetValue(Part), value);
		if (Rules.MaxValue is { } maxValue)
			value = Mathx.Min(maxValue.GetValue(Part), value);
		return value;
	}
	
	protected override void OnOperational()
	{
		void _TryRegisterFixedUpdate()
		{
			// Skips registration when already registered, when there is no toggle, or when both
			// rates are default, since UpdateValue would then never move the value.
			if (_isRegisteredForFixedUpdate || _accumulatingToggle is null || 
			    (Rules.AccumulationRate.IsDefault && Rules.DissipationRate.IsDefault))
				return;
			// the accumulator requires a specific fixed update order whenever the toggle is set to accumulate
			Ship!.Parts.RegisterFixedUpdateCallback(-25,
				UpdateValue);
			// The flag stops repeated OnOperational calls from registering the callback twice.
			_isRegisteredForFixedUpdate = true;
		}
		
		_TryRegisterFixedUpdate();
	}

	protected sealed override void OnNonOperational()
	{
		void _TryDeregisterFixedUpdate()
		{
			// With the Dissipate behaviour and a non-default dissipation rate, the callback stays
			// registered, so the value keeps decaying while the part is non-operational.
			if (!_isRegisteredForFixedUpdate || 
			    (Rules.NonOperationalBehaviour == PartValueAccumulatorRules.AccumulatorBehaviour.Dissipate &&
			     !Rules.DissipationRate.IsDefault)) return;
			Ship!.Parts.UnregisterFixedUpdateCallback(-25,
				UpdateValue);
			_isRegisteredForFixedUpdate = false;
		}
		
		_TryDeregisterFixedUpdate();
		// Reset only happens when no serialization operation is in progress.
		if (Rules.NonOperationalBehaviour == PartValueAccumulatorRules.AccumulatorBehaviour.Reset &&
		    SerialState.CurrentOperation is null)
			Value = Rules.BaseValue;
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		void _RegisterTriggers()
		{
			if (Rules.AccumulationTriggers is null) return;
			foreach (var trigger in Rules.AccumulationTriggers)
			{
				var triggerComp = part.GetComponent<IPartComponentTrigger>(trigger.Trigger);
				triggerComp.Triggered += this.OnAccumulationTriggered;
			}
		}
		
		// The toggle is resolved before the value is set and before triggers subscribe, because
		// the trigger checks read it.
		_accumulatingToggle = Rules.AccumulatingToggle is { } toggle
			? part.GetComponent<IPartComponentToggle>(toggle)
			: null;

		// only initialize the value when it is a newly added part (triggered when building or spawning a new part)
		if (SerialState.CurrentOperation is null)
			Value = Rules.BaseValue;

		// Each configured trigger ID must resolve to an IPartComponentTrigger on this part.
		_RegisterTriggers();
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		void _DeregisterTriggers()
		{
			if (Rules.AccumulationTriggers is null) return;
			foreach (var trigger in Rules.AccumulationTriggers)
			{
				var triggerComp = part.GetComponent<IPartComponentTrigger>(trigger.Trigger);
				triggerComp.Triggered -= this.OnAccumulationTriggered;
			}
		}

		// Clearing the toggle makes later trigger checks skip the toggle-state flags.
		this._accumulatingToggle = null;
		_DeregisterTriggers();
	}

	private IPartComponentToggle? _accumulatingToggle;
	private bool _isRegisteredForFixedUpdate = false;
	private float p_value;
}
