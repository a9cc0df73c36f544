/*
 * Moves a float linearly toward OnValue while a toggle is on and toward OffValue while it is off.
 * The fixed-update callback at order -25 stays registered only while the value has not reached its
 * target. Each step, toggle change and return to operation re-checks this, and loss of operation
 * unregisters it. ValueChanged fires only on an actual change.
 */
using System;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Halfling;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

class PartValueTween : OperationalPartComponent, IPartComponentValue
{
	public PartValueTweenRules Rules
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<PartValueTweenRules>(base.Rules);
	}
	
	[Serialize(Optional = true)]
	public float Value
	{
		get => p_value;
		private set
		{
			if (value.Equals(this.p_value)) return;
			this.p_value = value;

			this.ValueChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	public override bool HasSaveState => true;
	public event EventHandler<EventArgs>? ValueChanged;
	
	
	public PartValueTween(PartValueTweenRules rules) : base(rules)
	{
	}

	private void TimeHasElapsed(FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
	{
		// Without a toggle the value never moves.
		if (_isOnToggle is null) return;

		// For example, with OnValue 1, OffValue 0 and OnTweenDuration 2, the multiplier is 0.5. An
		// interval of 0.1 adds 0.05 per tick, and Min lands exactly on 1 after 20 ticks.
		if (_isOnToggle.IsToggleOn)
			Value = Mathx.Min(p_value + (float)fixedUpdater.Interval * Rules.OnTimeScaleMultiplier, Rules.OnValue);
		else 
			Value = Mathx.Max(p_value - (float)fixedUpdater.Interval * Rules.OffTimeScaleMultiplier, Rules.OffValue);
        
		// Re-checking after each step unregisters the callback as soon as the target is reached.
		AdjustTweenCallback();
	}

	protected sealed override void OnOperational()
	{
		AdjustTweenCallback();
	}
	
	protected sealed override void OnNonOperational()
	{
		StopTween();
	}

	/// <summary>
	/// Subscribed to the toggle's ToggleChanged, so flipping the toggle restarts the tween.
	/// </summary>
	private void OnValueChanged(object? sender, EventArgs eventArgs)
	{
		AdjustTweenCallback();
	}

	private void AdjustTweenCallback()
	{
		// When non-operational, the registration is left as OnNonOperational set it.
		if (!IsOperational || _isOnToggle is null) return;
        
		// Exact float comparison; the Min and Max caps in TimeHasElapsed make the target reachable
		// exactly.
		if ((!_isOnToggle!.IsToggleOn && Value != Rules.OffValue) || // toggle is off, we're not at the OFF value yet
		    (_isOnToggle!.IsToggleOn && Value != Rules.OnValue)) // toggle is on, we're not at the ON value yet
			StartTween();
		else StopTween();
	}

	private void StopTween()
	{
		if (!_isRegisteredForCallback) return;
		Ship!.Parts.UnregisterFixedUpdateCallback(-25, TimeHasElapsed);
		_isRegisteredForCallback = false;
	}

	private void StartTween()
	{
		// The Ship null check keeps registration from being attempted without a ship.
		if (_isRegisteredForCallback || Ship is null) return;
		Ship.Parts.RegisterFixedUpdateCallback(-25, TimeHasElapsed);
		_isRegisteredForCallback = true;
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.IsOnToggle is { } toggleTrigger)
		{
			// When no serialization operation is in progress, the value starts at StartingValue
			// or, if that is unset, at the value matching the toggle's current state.
			_isOnToggle = part.GetComponent<IPartComponentToggle>(toggleTrigger);
			_isOnToggle.ToggleChanged += this.OnValueChanged;
			
			// only initialize the value when it is a newly added part (triggered when building or spawning a new part)
			if (SerialState.CurrentOperation is null)
				this.Value = Rules.StartingValue ?? (_isOnToggle.IsToggleOn ? Rules.OnValue : Rules.OffValue);
		}
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		if (_isOnToggle is not null)
		{
			_isOnToggle.ToggleChanged -= this.OnValueChanged;
			_isOnToggle = null;
		}
	}

	private IPartComponentToggle? _isOnToggle;
	private bool _isRegisteredForCallback = false;
	private float p_value;
}
