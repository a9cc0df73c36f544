/*
 * On each fixed update while operational, compares a distance, read from another component on the
 * same part, against a threshold. It exposes a toggle for being beyond the threshold, optionally
 * inverted. It also exposes a value that falls off as the distance moves away from the threshold.
 * When enabled and the confirmed command is a follow command whose target distance can be
 * measured, the command's follow radius replaces the configured threshold.
 */
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Scene2D;
using Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Logic;

internal class DistanceThreshold : OperationalPartComponent, IPartComponentToggle, IPartComponentValue
{
	private IPartComponentDistance _distanceFrom;
	
	private bool p_isToggleOn;
	
	private float p_value;
	
	public DistanceThresholdRules Rules { get; }
	
	public event EventHandler<EventArgs> ToggleChanged;
	
	public event EventHandler<EventArgs> ValueChanged;
	
	public bool IsToggleOn
	{
		get
		{
			return p_isToggleOn;
		}
		private set
		{
			if (value != p_isToggleOn)
			{
				p_isToggleOn = value;
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	
	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;
	
	public float Value
	{
		get
		{
			return p_value;
		}
		private set
		{
			// Uses Equals rather than !=, so a NaN value counts as unchanged and does not raise
			// ValueChanged on every update.
			if (!value.Equals(p_value))
			{
				p_value = value;
				this.ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
	
	public DistanceThreshold(DistanceThresholdRules rules)
		: base(rules)
	{
		Rules = rules;
	}
	
	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.Label($"<white>Distance:</white> {_distanceFrom.Distance:0.0#}");
	}
	
	protected sealed override void OnAddedToPart2(Part part)
	{
		_distanceFrom = part.GetComponent<IPartComponentDistance>(Rules.GetDistanceFrom);
	}
	
	protected sealed override void OnRemovedFromPart2(Part part)
	{
		_distanceFrom = null;
	}
	
	/// <summary>
	/// The first evaluation runs immediately, so the toggle and value are current without waiting
	/// for the next fixed update.
	/// </summary>
	protected sealed override void OnOperational()
	{
		Ship.Parts.BeforeFixedUpdate += OnOperationalFixedUpdate;
		OnOperationalFixedUpdate(null, null);
	}
	
	/// <summary>
	/// The toggle is forced off while not operational. Value keeps its last computed number.
	/// </summary>
	protected sealed override void OnNonOperational()
	{
		Ship.Parts.BeforeFixedUpdate -= OnOperationalFixedUpdate;
		IsToggleOn = false;
	}
	
	private void OnOperationalFixedUpdate(object sender, FixedUpdateEventArgs e)
	{
		float threshold;
		float distance;
		if (Rules.UseCommandDistance && Ship.Commands.CurConfirmedCommand is BaseFollowCommand { Target: var target } baseFollowCommand && _distanceFrom.TryGetShipToShipDistance(target, out distance))
		{
			threshold = baseFollowCommand.FollowRadius;
		}
		else
		{
			threshold = Rules.ThresholdDistance.GetValue(Part);
			distance = _distanceFrom.Distance;
		}
		// A distance exactly equal to the threshold counts as beyond it.
		bool beyondThreshold = distance >= threshold;
		IsToggleOn = beyondThreshold != Rules.InvertToggle;
		float offset = (distance - threshold).Abs();
		// Example: threshold 100, distance 130, falloff 100, exponent 1. The offset is 30, t is
		// 0.3, and Value is 0.7, or 0.3 when InvertValue is set.
		float t = Halfling.Mathx.InverseLerp(0f, Rules.ValueFalloffFromThreshold, offset).Pow(Rules.ValueFalloffFromThresholdExponent);
		Value = (Rules.InvertValue ? t : (1f - t));
	}
}
