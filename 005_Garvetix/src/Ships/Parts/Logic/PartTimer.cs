/*
 * Counts a buffable duration down on the ship's fixed update and fires Triggered when it reaches
 * zero. It also serves as a toggle, which is on once expired, and as a value, the fraction of the
 * duration left. Optional trigger components from its rules start, stop or reset it. It subscribes
 * to these when added to the part and drops them when removed. It counts only while both running
 * and operational: the IsRunning setter and the OnOperational and OnNonOperational hooks together
 * keep the fixed-update subscription in step. TimeRemaining and IsRunning are saved, hashed for
 * integrity, and restored on load.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Logic;

internal class PartTimer : OperationalPartComponent, IPartComponentTrigger, IPartComponentToggle, IPartComponentValue
{
	private IPartComponentTrigger _startTrigger;

	private IPartComponentTrigger _stopTrigger;

	private IPartComponentTrigger _resetTrigger;

	/// <summary>
	/// Positive infinity marks a timer that has never started: StartTimer loads the full duration
	/// when it sees it, and autostart during loading is allowed only in that case.
	/// </summary>
	private Time p_timeRemaining = Time.PositiveInfinity;

	private EventHandler<EventArgs> e_toggleChanged;

	private EventHandler<EventArgs> e_valueChanged;

	private bool p_isRunning;

	public PartTimerRules Rules { get; }

	[Serialize(Optional = true)]
	public Time TimeRemaining
	{
		get
		{
			return p_timeRemaining;
		}
		private set
		{
			// Clamped so the count never goes negative, for example 0.1 s left minus a 0.25 s step
			// leaves 0.
			value = (Time)Mathx.Max(0f, (float)value);
			bool wasExpired = p_timeRemaining <= Time.Zero;
			p_timeRemaining = value;
			bool isExpired = p_timeRemaining <= Time.Zero;
			// ToggleChanged fires only when crossing the zero boundary, while ValueChanged fires
			// on every assignment, including each fixed-update step.
			if (wasExpired != isExpired)
			{
				e_toggleChanged?.Invoke(this, EventArgs.Empty);
			}
			e_valueChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	[Serialize(Optional = true)]
	public bool IsRunning
	{
		get
		{
			return p_isRunning;
		}
		private set
		{
			if (value != p_isRunning)
			{
				p_isRunning = value;
				// While not operational the flag changes without subscribing; OnOperational
				// subscribes later if the timer is still running.
				if (IsOperational)
				{
					if (p_isRunning)
					{
						base.Ship.Parts.BeforeFixedUpdate += OnCountdown;
					}
					else
					{
						base.Ship.Parts.BeforeFixedUpdate -= OnCountdown;
					}
				}
			}
		}
	}

	bool IPartComponentToggle.IsToggleOn => TimeRemaining <= Time.Zero;

	bool IPartComponentToggle.IsToggleOnAnticipated
	{
		get
		{
			// Anticipated on means already expired, or still running and so due to expire.
			if (!(TimeRemaining <= Time.Zero))
			{
				return IsRunning;
			}
			return true;
		}
	}

	event EventHandler<EventArgs> IPartComponentToggle.ToggleChanged
	{
		add
		{
			e_toggleChanged = (EventHandler<EventArgs>)Delegate.Combine(e_toggleChanged, value);
		}
		remove
		{
			e_toggleChanged = (EventHandler<EventArgs>)Delegate.Remove(e_toggleChanged, value);
		}
	}

	event EventHandler<EventArgs> IPartComponentValue.ValueChanged
	{
		add
		{
			e_valueChanged = (EventHandler<EventArgs>)Delegate.Combine(e_valueChanged, value);
		}
		remove
		{
			e_valueChanged = (EventHandler<EventArgs>)Delegate.Remove(e_valueChanged, value);
		}
	}

	/// <summary>
	/// Fraction of the duration left, for example 3 s of 10 s gives 0.3.
	/// </summary>
	float IPartComponentValue.Value => TimeRemaining / Rules.Duration.GetValue(base.Part);

	public override bool HasSaveState => true;

	public event EventHandler<EventArgs> Triggered;

	public PartTimer(PartTimerRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	/// <summary>
	/// Feeds both saved state fields into the integrity hash.
	/// </summary>
	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		TimeRemaining.GetIntegrityHash(iHash);
		IsRunning.GetIntegrityHash(iHash);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		BasicWidgetExtensions.Label(gui, $"<white>Is Running:</white> {IsRunning}", Array.Empty<IQuickWidgetModifier<Label>>());
		BasicWidgetExtensions.Label(gui, $"<white>Time Remaining:</white> {TimeRemaining}", Array.Empty<IQuickWidgetModifier<Label>>());
		if (BasicWidgetExtensions.Button(gui, "Start/Restart", Array.Empty<IQuickWidgetModifier<Button>>()))
		{
			// The debug buttons use the same paths as the start and stop triggers.
			OnStartTriggered(null, null);
		}
		if (BasicWidgetExtensions.Button(gui, "Stop", Array.Empty<IQuickWidgetModifier<Button>>()))
		{
			OnStopTriggered(null, null);
		}
	}

	/// <summary>
	/// Each trigger is optional; only the triggers whose IDs are set in the rules are looked up and
	/// subscribed.
	/// </summary>
	protected sealed override void OnAddedToPart2(Part part)
	{
		if (Rules.StartTrigger.HasValue)
		{
			_startTrigger = part.GetComponent<IPartComponentTrigger>(Rules.StartTrigger.Value);
			_startTrigger.Triggered += OnStartTriggered;
		}
		if (Rules.StopTrigger.HasValue)
		{
			_stopTrigger = part.GetComponent<IPartComponentTrigger>(Rules.StopTrigger.Value);
			_stopTrigger.Triggered += OnStopTriggered;
		}
		if (Rules.ResetTrigger.HasValue)
		{
			_resetTrigger = base.Part.GetComponent<IPartComponentTrigger>(Rules.ResetTrigger.Value);
			_resetTrigger.Triggered += OnResetTriggered;
		}
	}

	/// <summary>
	/// Unsubscribes only the triggers that were subscribed on add, then clears the references.
	/// </summary>
	protected sealed override void OnRemovedFromPart2(Part part)
	{
		if (_startTrigger != null)
		{
			_startTrigger.Triggered -= OnStartTriggered;
			_startTrigger = null;
		}
		if (_stopTrigger != null)
		{
			_stopTrigger.Triggered -= OnStopTriggered;
			_stopTrigger = null;
		}
		if (_resetTrigger != null)
		{
			_resetTrigger.Triggered -= OnResetTriggered;
			_resetTrigger = null;
		}
	}

	/// <summary>
	/// A timer still marked running, for example one restored from a save or one that stopped being
	/// operational mid-count, resumes counting here.
	/// </summary>
	protected sealed override void OnOperational()
	{
		if (IsRunning)
		{
			base.Ship.Parts.BeforeFixedUpdate += OnCountdown;
		}
		else if (Rules.AutoStart && (!PartComponent.IsLoading() || TimeRemaining == Time.PositiveInfinity))
		{
			// Passing resetIfZero false means an expired timer is not reloaded: it runs with zero
			// left, so the next fixed update fires Triggered at once.
			StartTimer(resetIfZero: false);
		}
	}

	/// <summary>
	/// IsRunning is left set, so OnOperational can resume counting from the same remaining time.
	/// </summary>
	protected sealed override void OnNonOperational()
	{
		if (IsRunning)
		{
			base.Ship.Parts.BeforeFixedUpdate -= OnCountdown;
		}
	}

	/// <summary>
	/// Does nothing if the timer is already running. The full duration is loaded only for a
	/// never-started timer, or for an expired one when resetIfZero is set. A paused timer with 4 s
	/// left resumes from 4 s.
	/// </summary>
	private void StartTimer(bool resetIfZero)
	{
		if (!IsRunning)
		{
			if ((resetIfZero && TimeRemaining <= Time.Zero) || TimeRemaining == Time.PositiveInfinity)
			{
				TimeRemaining = Rules.Duration.GetValue(base.Part);
			}
			IsRunning = true;
			if (Rules.TriggerWhenStarted)
			{
				this.Triggered?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	private void OnCountdown(object sender, FixedUpdateEventArgs e)
	{
		// Subtracts one fixed-update interval per tick.
		TimeRemaining -= e.FixedUpdater.Interval;
		if (TimeRemaining <= Time.Zero)
		{
			this.Triggered?.Invoke(this, EventArgs.Empty);
			// Checked after Triggered is raised, so a handler that stops the timer, or a loss of
			// operation, prevents the reload. A repeat reloads the full duration, and any
			// overshoot from the last step is dropped.
			if (Rules.Repeats && IsRunning && IsOperational)
			{
				TimeRemaining = Rules.Duration.GetValue(base.Part);
			}
			else
			{
				// Stopping also removes the fixed-update subscription through the IsRunning
				// setter.
				IsRunning = false;
			}
		}
	}

	private void OnStartTriggered(object sender, EventArgs e)
	{
		StartTimer(resetIfZero: true);
	}

	private void OnStopTriggered(object sender, EventArgs e)
	{
		IsRunning = false;
	}

	/// <summary>
	/// Sets the remaining time without changing whether the timer runs, so a stopped timer stays
	/// stopped with the new time. DurationAfterResetTrigger, when set, is used in place of
	/// Duration. Moving away from zero also fires ToggleChanged.
	/// </summary>
	private void OnResetTriggered(object sender, EventArgs e)
	{
		BuffableFloat? durationAfterReset = Rules.DurationAfterResetTrigger;
		TimeRemaining = (Time)(durationAfterReset.HasValue ? durationAfterReset.GetValueOrDefault().GetValue(base.Part) : ((float)Rules.Duration.GetValue(base.Part)));
	}
}
