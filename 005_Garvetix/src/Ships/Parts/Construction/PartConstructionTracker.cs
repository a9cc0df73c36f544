/*
 * Tracks the building of a part under construction. Crew work advances Progress over time, and
 * Progress can never pass the share of the part's resource cost delivered so far. Each step moves
 * health from the part's salvage damage into its health. Once Progress reaches 1 and every
 * resource is stored, the part is swapped for a freshly created part with the same rules. The
 * Color channels carry render data: R holds the interpolated progress, G holds a clock time, and B
 * and A hold the crew-to-part direction. Static weak tables link each part to its tracker and to
 * its running progress effects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Graphics;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;

using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Construction;

[ReflectiveSerialization(Explicit = true)]
class PartConstructionTracker : OperationalPartComponent, Logic.IPartComponentValue, Graphics.IPartComponentColor
{
	/// <summary>
	/// Filled in OnAddedToPart2 and emptied in OnRemovedFromPart2; GetConstructionTracker reads it,
	/// and a part without an entry makes that lookup throw.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, PartConstructionTracker> s_trackers = new();
	/// <summary>
	/// Holds at most one running progress effect per part; the BeforeDraw handler set up in
	/// RenewConstructionProgressEffects removes the entry.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, ConstructionEffectsState> s_constructionEffects = new();

	public class ConstructionTrackerRules : OperationalPartComponentRules
	{
		/// <summary>
		/// Creates one rules object per PartRules and caches it. Creation happens inside a
		/// serialization operation that carries the "ConstructionTracker" id and the part rules as
		/// custom objects, kept open while the rules get their serial id.
		/// </summary>
		public static ConstructionTrackerRules GetRulesForPart(PartRules part)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}

			return s_rulesByPart.GetValue(part, (pr) =>
			{
				using (SerialState state = SerialState.BeginOperation(null))
				{
					state.SetCustomObject(new ID<PartComponentRules>("ConstructionTracker"));
					state.SetCustomObject(pr);

					ConstructionTrackerRules rules = new ConstructionTrackerRules();
					rules.SetSerialID(null);
					return rules;
				}
			});
		}

		private static readonly ConditionalWeakTable<PartRules, ConstructionTrackerRules> s_rulesByPart = new ConditionalWeakTable<PartRules, ConstructionTrackerRules>();
	}

	/// <summary>
	/// LastRenewTime is moved forward on each renew, and the effects end once the part's timeout
	/// has passed since that time.
	/// </summary>
	private class ConstructionEffectsState
	{
		public readonly MultiMediaEffectNode Effects;
		public Time LastRenewTime;

		public ConstructionEffectsState(MultiMediaEffectNode effects, Time time)
		{
			this.Effects = effects;
			this.LastRenewTime = time;
		}
	}

	private bool _isUpdatingColor;

	/// <summary>
	/// Progress at the first DoConstruction call of the latest tick; OnUpdateColor interpolates
	/// from this value toward the current Progress. The -1 start makes the first call, even at tick
	/// 0, take a snapshot.
	/// </summary>
	private float _lastProgress;
	private int _latestProgressTick = -1;
	/// <summary>
	/// Stops a second completion from starting while one is waiting out the swap delay; it is
	/// cleared only when the checked job no longer exists.
	/// </summary>
	private bool _isCompleting;

	private event EventHandler<EventArgs>? e_valueChanged;

	event EventHandler<EventArgs>? Logic.IPartComponentValue.ValueChanged
	{
		add => e_valueChanged += value;
		remove => e_valueChanged -= value;
	}

	public event EventHandler<EventArgs>? ColorChanged;

	public PartConstructionTracker(PartRules partRules)
		: base(ConstructionTrackerRules.GetRulesForPart(partRules))
	{
	}

	[Serialize(Optional = true, Alias = "Progress")]
	private float p_progress;
	public float Progress
	{
		get => p_progress;
		set
		{
			// Clamping to MaxProgress keeps building from running ahead of deliveries, and
			// ValueChanged is raised only when the stored value actually changes.
			value = Mathx.Clamp(value, 0, MaxProgress);

			if (!value.Equals(p_progress))
			{
				p_progress = value;
				e_valueChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Fraction of the part's own cost already delivered, e.g. 30 of 50 total resources gives 0.6;
	/// Progress is clamped to it, so building cannot outpace deliveries. A part that costs no
	/// resources may be built in full.
	/// </summary>
	public float MaxProgress
	{
		get
		{
			int totalCost = 0, remainingCost = 0;
			foreach (var (type, cost) in Part.Rules.ResourcesMinusUnderlying)
			{
				totalCost += cost;
				remainingCost += _storedResources.GetCount(type);
			}

			return totalCost == 0 ? 1f : (float)remainingCost / totalCost;
		}
	}

	float Logic.IPartComponentValue.Value => Progress;

	public override bool HasSaveState => true;

	/// <summary>
	/// Its channels are data, not a visible colour: R is progress, G is a clock time (or -100), and
	/// B and A are a unit direction vector.
	/// </summary>
	private Color p_color = Color.Black;
	[Serialize(Optional = true)]
	public Color Color
	{
		get => p_color;
		private set
		{
			if (!value.Equals(ref p_color))
			{
				p_color = value;
				ColorChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Counts per resource type. ReceiveResources only adds, and never past what
	/// ResourcesMinusUnderlying asks for.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true, Alias = "StoredResources")]
	private readonly Dictionary<ID<ResourceRules>, int> _storedResources = new();

	public void DoConstruction(Time dt, Vector2 crewWorldLoc, ConstructPartJob job)
	{
		// First time construction happens for this part, initialize color
		if (Progress <= 0)
		{
			var npcCenterInShip = Ship.TransformPointFromWorld(crewWorldLoc);
			var partCenter = Part.LocalCenter;
			// The crew-to-part angle minus the part's own direction, so the stored vector is
			// relative to the part's rotation.
			var direction = npcCenterInShip.DirectionTo(partCenter) - Part.Direction;
			var dirVc = Vector2.FromAngle(direction);
			var color = Color;
			color.BA = dirVc;
			Color = color;
		}

		// Only the first call in a tick takes the snapshot, so several crew working in the same
		// tick share one starting point for interpolation.
		int prevTick = Sim.Tick;
		if (prevTick > _latestProgressTick)
		{
			_lastProgress = Progress;
			_latestProgressTick = prevTick;

			var curColor = Color;
			curColor.G = (float)Sim.Clock.Time;
			Color = curColor;
		}

		// Health grows only in proportion to the part's own share of the cost. Both totals are
		// truncated and only their difference is applied, so rounding does not drift. Example:
		// Cost 100, CostMinusUnderlying 40, MaxHealth 200 gives a factor of 80; progress 0.10 to
		// 0.13 gives int(8)=8 and int(10.4)=10, so the change is 2.
		float percentRemaining = (float)Part.Rules.CostMinusUnderlying / Part.Rules.Cost;
		int prevHealth = (int)(Progress * percentRemaining * Part.Rules.MaxHealth);
		// Uses the explicit duration when the rules set one, otherwise the ship's per-health
		// default times MaxHealth.
		Time totalDuration = Part.Rules.ConstructionDuration ?? (Time)((float)Ship.Rules.DefaultConstructionDurationPerHealth * Part.Rules.MaxHealth);

		Progress += dt / totalDuration;

		int newHealth = (int)(Progress * percentRemaining * Part.Rules.MaxHealth);
		int change = newHealth - prevHealth;
		// Moves the gained health out of salvage damage, so Health plus SalvageDamage stays the
		// same.
		Part.SalvageDamage -= change;
		Part.Health += change;

		BeginColorUpdating(crewWorldLoc);
		RenewConstructionProgressEffects();
		CheckCompleted(job);
	}

	/// <summary>
	/// Fire-and-forget. Saving stays blocked until the method returns, including across the swap
	/// delay. If the ship has left the sim, it returns with _isCompleting still set.
	/// </summary>
	public async void CompleteConstruction(bool instant, ConstructPartJob? checkJob)
	{
		if (_isCompleting)
		{
			return;
		}

		_isCompleting = true;

		using var _ = Game?.BlockGameSaving();

		Part part = Part;
		PlayOneShotMediaEffects(part.Rules.ConstructionFinishedMediaEffects);

		if (!instant && part.Rules.ConstructionSwapDelay > Time.Zero)
		{
			await Sim.UntilLogicalTimeElapsed(part.Rules.ConstructionSwapDelay);
		}

		Ship? ship = part.Ship;
		if (ship?.Sim == null)
		{
			return;
		}

		if (checkJob?.ExistsInSim(Sim, false) == false)
		{
			_isCompleting = false;
			return;
		}

		ship.ConstructionManager.BeginBatchUpdate();
		ship.Parts.RemovePart(part, PartsManager.CrewAction.None, false, false);
		var newPart = ship.Parts.CreatePart(part.Rules, part.Location, part.Rotation, part.FlipX, false, (part.Flags & PartFlags.BuiltByPlayer) != 0, false, false);
		// The new part starts with the old part's health plus its salvage damage.
		newPart.Health = part.Health + part.SalvageDamage;
		// The batch wraps the removal and the creation; ending it passes the new part's rect and
		// its prohibited cells.
		ship.ConstructionManager.EndBatchUpdate(newPart.Rect, newPart.Rules.GetProhibitedCategoryCells(newPart.Location, newPart.Rotation), newPart.Rules.ProhibitedBy, newPart.Rules.IsUnderlying);
	}

	public int GetStoredResources(ID<ResourceRules> resourceType)
	{
		return _storedResources.GetCount(resourceType);
	}

	/// <summary>
	/// Returns 0 for resource types that are not part of this part's cost.
	/// </summary>
	public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType)
	{
		if (Part.Rules.ResourcesMinusUnderlying.TryGetValue(resourceType, out int totalNeeded))
		{
			int currentlyPresent = _storedResources.GetCount(resourceType);
			return totalNeeded - currentlyPresent;
		}
		else
		{
			return 0;
		}
	}

	/// <summary>
	/// Accepts at most the amount still needed and returns the accepted count, so the caller keeps
	/// the rest. When nothing is accepted, no sound plays and no completion check runs.
	/// </summary>
	public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool playSound, ConstructPartJob job)
	{
		int remainingCapacity = GetRemainingResourcesNeeded(resourceType);
		amount = Mathx.Min(amount, remainingCapacity);

		if (amount > 0)
		{
			_storedResources.AddCount(resourceType, amount);
			if (playSound)
			{
				PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
			}

			CheckCompleted(job);
		}

		return amount;
	}

	public static PartConstructionTracker GetConstructionTracker(Part part)
	{
		if (s_trackers.TryGetValue(part, out var constructionTracker))
		{
			return constructionTracker;
		}
		else
		{
			throw new InvalidOperationException("Specified part does not have a PartConstructionTracker.");
		}
	}

	/// <summary>
	/// Completion needs both full Progress and every required resource stored in full; if either is
	/// missing, it returns quietly.
	/// </summary>
	private void CheckCompleted(ConstructPartJob? checkJob)
	{
		if (Progress < 1)
		{
			return;
		}

		foreach (var (resourceType, totalNeeded) in Part.Rules.ResourcesMinusUnderlying)
		{
			int currentlyPresent = _storedResources.GetCount(resourceType);
			if (currentlyPresent < totalNeeded)
			{
				return;
			}
		}

		CompleteConstruction(false, checkJob);
	}

	/// <summary>
	/// Registers the colour callback once; the flag keeps repeated calls from adding duplicate
	/// callbacks.
	/// </summary>
	private void BeginColorUpdating(Vector2 crewWorldLoc)
	{
		if (_isUpdatingColor)
		{
			return;
		}

		Ship.Parts.RegisterUpdateCallback(13, OnUpdateColor);
		_isUpdatingColor = true;
	}

	private void EndColorUpdating()
	{
		if (!_isUpdatingColor)
		{
			return;
		}

		Ship.Parts.UnregisterUpdateCallback(13, OnUpdateColor);
		_isUpdatingColor = false;
	}

	/// <summary>
	/// Within the tick of the last snapshot, R is interpolated with the fixed updater's fraction:
	/// last 0.2, current 0.25 and TValue 0.5 give 0.225. Once the sim moves past that tick, R snaps
	/// to Progress and the callback removes itself.
	/// </summary>
	private void OnUpdateColor(SceneRoot root)
	{
		var color = Color;

		int simTick = Sim.Tick;
		if (simTick > _latestProgressTick)
		{
			color.R = Progress;
			EndColorUpdating();
		}
		else
		{
			color.R = Mathx.Lerp(_lastProgress, Progress, Sim.FixedUpdater.TValue);
		}

		Color = color;
	}

	protected sealed override void OnOperational()
	{
		var c = Color;
		// Outside a serialization operation, G gets the current clock time; while one is in
		// progress, G is set to -100.
		c.G = SerialState.CurrentOperation == null ? (float)Sim.Clock.Time : -100;
		Color = c;
	}

	protected sealed override void OnNonOperational()
	{
		EndColorUpdating();
	}

	protected sealed override void OnAddedToPart2(Part part)
	{
		s_trackers.Add(part, this);
	}

	protected sealed override void OnRemovedFromPart2(Part part)
	{
		// Throws if the part was never registered.
		if (!s_trackers.Remove(part))
		{
			throw new Exception($"{nameof(PartConstructionTracker)} was not associated with a part.");
		}
	}

	/// <summary>
	/// Does nothing when the part has no progress effects or the local player cannot see it.
	/// Otherwise it either refreshes the existing effect's placement, intensity and colour and its
	/// renew time, or starts a continuous effect and watches it from BeforeDraw.
	/// </summary>
	private void RenewConstructionProgressEffects()
	{
		var rules = Part.Rules.ConstructionProgressMediaEffects;
		if (rules == null)
		{
			return;
		}
		else if (!Part.IsWithinSightOfLocalPlayer)
		{
			return;
		}

		var sim = Sim;

		if (s_constructionEffects.TryGetValue(Part, out var state))
		{
			state.Effects.Parameters.Intensity = Progress;
			state.Effects.Location = Part.WorldPhysicalCenter;
			state.Effects.Rotation = Part.WorldDirection;
			state.Effects.Parameters.FrameOfReference = Ship.Physics.Body!.GetLinearVelocityFromWorldPoint(state.Effects.Location);
			state.Effects.Parameters.WorldVelocity = state.Effects.Parameters.FrameOfReference;
			state.Effects.Parameters.Color = Color;

			state.LastRenewTime = Sim.LogicalTime;
		}
		else
		{
			var location = Part.WorldPhysicalCenter;

			var effects = MultiMediaEffectNode.Alloc(rules, sim, location, Part.WorldDirection, 1, false);
			effects.Parameters.FrameOfReference = Ship.Physics.Body!.GetLinearVelocityFromWorldPoint(location);
			effects.Parameters.WorldVelocity = effects.Parameters.FrameOfReference;
			effects.Parameters.HitPart = Part;
			effects.Parameters.HitShip = Ship;
			effects.Parameters.Intensity = Progress;
			effects.Parameters.Color = Color;

			effects.PlayContinuous();

			state = new ConstructionEffectsState(effects, sim.LogicalTime);

			s_constructionEffects.Add(Part, state);

			// Declared first as null so the lambda can unsubscribe itself.
			EventHandler<DrawEventArgs>? onBeforeDraw = null;
			onBeforeDraw = (sender, drawEventArgs) =>
			{
				// Ends the effect when no renew has come within the timeout or the part has left
				// the sim.
				if (sim.LogicalTime > state.LastRenewTime + Part.Rules.ConstructionProgressMediaEffectsTimeout || !Part.ExistsInSim(sim, false))
				{
					state.Effects.EndContinuous(false);
					s_constructionEffects.Remove(Part);
					sim.BeforeDraw -= onBeforeDraw;
				}
			};
			sim.BeforeDraw += onBeforeDraw;
		}
	}
}
