/*
 * Moves a slug point from a start offset to an end offset around the component while it is
 * operational. Each fixed tick sets the speed by lerping from the start speed to the end speed by
 * the progress made so far. Value reports that progress from 0 to 1, and Triggered fires on every
 * fixed tick once the slug has arrived, until the component stops operating. Time gives the travel
 * time in closed form. It is cached until any buff change on the part clears it and raises
 * TimeChanged. While operational, the component's location is the slug's position, optionally
 * blended between ticks.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

internal class RailgunProjectile : OperationalChainablePartComponent, IPartComponentTrigger, IPartComponentValue, IPartComponentTime
{
	private Vector2 _curLoc;

	private Vector2 _prevLoc;

	private Vector2 _destLoc;

	private float _totalDist;

	private float p_value;

	private Time? _cachedTime;

	public RailgunProjectileRules Rules { get; }

	public event EventHandler<EventArgs> Triggered;

	public float Value
	{
		get
		{
			return p_value;
		}
		private set
		{
			// Equals skips the event when the value is unchanged.
			if (!value.Equals(p_value))
			{
				p_value = value;
				this.ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	public event EventHandler<EventArgs> ValueChanged;

	public event EventHandler<EventArgs> TimeChanged;

	public RailgunProjectile(RailgunProjectileRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		// Any buff change may alter offsets or speeds, so all three events clear the cached time.
		// They are unsubscribed in OnRemovedFromPart3.
		part.BuffAdded += OnBuffsUpdated;
		part.BuffUpdated += OnBuffsUpdated;
		part.BuffRemoved += OnBuffsUpdated;
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		part.BuffAdded -= OnBuffsUpdated;
		part.BuffUpdated -= OnBuffsUpdated;
		part.BuffRemoved -= OnBuffsUpdated;
	}

	/// <summary>
	/// The time the slug takes over its whole path, its speed going from the start speed to the
	/// end speed with the distance covered; kept until the buffs change.
	/// </summary>
	public Time Time
	{
		get
		{
			if (_cachedTime == null)
			{
				var start = new Vector2(Rules.XStartOffset.GetValue(Part), Rules.YStartOffset.GetValue(Part));
				var end = new Vector2(Rules.XEndOffset.GetValue(Part), Rules.YEndOffset.GetValue(Part));
				float dist = start.DistanceTo(end);
				float speedStart = Rules.SpeedStart.GetValue(Part);
				float speedEnd = Rules.SpeedEnd.GetValue(Part);
				// Speed grows linearly with distance, so time is d·ln(v1/v0)/(v1−v0). For d=10,
				// v0=2 and v1=4 this gives 10·ln2/2 ≈ 3.47 s. Equal speeds reduce to d/v, so 10 at
				// 2 takes 5 s. The offsets are not rotated here, since rotation does not change
				// distance.
				double seconds = dist <= 0f ? 0.0
					: Math.Abs(speedEnd - speedStart) < 1e-6f ? dist / speedStart
					: dist * Math.Log(speedEnd / speedStart) / (speedEnd - speedStart);
				_cachedTime = Time.FromSeconds(seconds);
			}
			return _cachedTime.Value;
		}
	}

	/// <summary>
	/// The slug starts at its start offset from the component's place (turned with it) and heads
	/// for its end offset, moving each fixed tick.
	/// </summary>
	protected sealed override void OnOperational()
	{
		// base.GetLocation is called because the override would return the slug's position instead
		// of the component's.
		Vector2 origin = base.GetLocation();
		_curLoc = origin + new Vector2(Rules.XStartOffset.GetValue(Part), Rules.YStartOffset.GetValue(Part)).RotateAroundOrigin(Rotation);
		_destLoc = origin + new Vector2(Rules.XEndOffset.GetValue(Part), Rules.YEndOffset.GetValue(Part)).RotateAroundOrigin(Rotation);
		// Setting the previous point equal to the current one starts interpolation without a jump
		// from the old position.
		_prevLoc = _curLoc;
		_totalDist = _curLoc.DistanceTo(in _destLoc);
		Value = 0f;
		Ship.Parts.BeforeFixedUpdate += OnOperationalFixedUpdate;
		if (Rules.Interpolate)
		{
			Ship.Parts.AfterUpdate += OnInterpolate;
		}
		InvalidateLocation();
	}

	protected sealed override void OnNonOperational()
	{
		Ship.Parts.BeforeFixedUpdate -= OnOperationalFixedUpdate;
		if (Rules.Interpolate)
		{
			Ship.Parts.AfterUpdate -= OnInterpolate;
		}
		InvalidateLocation();
	}

	private void OnOperationalFixedUpdate(object sender, FixedUpdateEventArgs e)
	{
		_prevLoc = _curLoc;
		// Remaining distance is measured before moving, so progress describes the start of this
		// tick.
		float remaining = _curLoc.DistanceTo(in _destLoc);
		if (remaining <= 0f)
		{
			this.Triggered?.Invoke(this, EventArgs.Empty);
			return;
		}
		// With these bounds, progress is 1 − remaining/total. A remaining 4 of a total 10 gives
		// 0.6.
		float progress = Mathx.InverseLerp(_totalDist, 0f, remaining);
		float speedStart = Rules.SpeedStart.GetValue(Part);
		float speedEnd = Rules.SpeedEnd.GetValue(Part);
		float speed = Mathx.Lerp(speedStart, speedEnd, progress);
		// The step is speed times the fixed interval, so a speed of 50 with an interval of 0.02
		// moves 1 unit.
		_curLoc = _curLoc.TranslateToward(in _destLoc, speed * (float)e.FixedUpdater.Interval);
		// Value lags one tick behind the position, since it holds the progress measured before
		// this move.
		Value = progress;
		InvalidateLocation();
	}

	private void OnInterpolate(object sender, UpdateEventArgs e)
	{
		InvalidateLocation();
	}

	protected override Vector2 GetLocation()
	{
		if (IsOperational)
		{
			if (Rules.Interpolate)
			{
				// t is the fraction of a fixed interval elapsed since the last logical tick. With
				// 0.01 elapsed of 0.02, the location sits halfway between the previous and current
				// points.
				float t = (float)(Sim.FixedUpdater.AccumulatedTime - Sim.FixedUpdater.LogicalTime) / (float)Sim.FixedUpdater.Interval;
				return Vector2.Lerp(ref _prevLoc, ref _curLoc, t);
			}
			return _curLoc;
		}
		return base.GetLocation();
	}

	private void OnBuffsUpdated(BuffType arg1, float arg2)
	{
		// The buff type and amount are ignored, so any buff change clears the cache.
		_cachedTime = null;
		this.TimeChanged?.Invoke(this, EventArgs.Empty);
	}
}
