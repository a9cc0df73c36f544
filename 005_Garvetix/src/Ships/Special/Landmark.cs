/*
 * Landmark marks a ship as a point of interest: it tracks whether the local player has discovered
 * it and supplies the ship's indicator, sight, radar and significance answers. Activation records
 * it in two weak tables, ship to landmark and simulation to landmark list, installs it as the
 * ship's indicator, sight and significance provider, and then calls the OnComponentActivated2 hook
 * that subclasses extend. Deactivation reverses these steps and then calls
 * OnComponentDeactivated2. FixedUpdate runs on a cooldown to set discovery and decide whether the
 * landmark grants sight to humans. Stasis copies carry discovery state in both directions, and a
 * ship handed to the Scrapper player loses the component.
 */
using Garvetix.Data;
using Garvetix.GalaxyMap;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Garvetix.Ships.Parts.Ftl;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.Commands;

namespace Garvetix.Ships.Special
{
/// <summary>
/// Serialized only through members marked Serialize; GivesSightForHumans is recomputed at run time.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Landmark")]
class Landmark : SpecialShipComponent, ISpecialShipIndicator, ISpecialSightProvider, ISpecialSignificanceProvider
{
	/// <summary>
	/// Raised only when IsDiscovered changes from false to true, and before the game event hub is
	/// notified.
	/// </summary>
	public event EventHandler<EventArgs>? Discovered;


	/******************/
	/*** Properties ***/
	/******************/
	public virtual bool IsFtlPoint => Ship != null && FtlBeacon.HasOnShip(Ship) && !Ship.Nebulas.ProhibitFtlJumpIn;

	/// <summary>
	/// One landmark per ship; ConditionalWeakTable.Add throws on a duplicate key, so activating a
	/// second landmark on the same ship fails.
	/// </summary>
	private static readonly ConditionalWeakTable<Ship, Landmark> s_shipLandmarks = new ConditionalWeakTable<Ship, Landmark>();
	private static readonly ConditionalWeakTable<SimRoot, List<Landmark>> s_simLandmarks = new ConditionalWeakTable<SimRoot, List<Landmark>>();

	/// <summary>
	/// Default (the constructor's default argument) means the landmark has no doodad.
	/// </summary>
	[Serialize(Optional = true)]
	public ID<DoodadRules> DoodadID { get; set; }

	/// <summary>
	/// Counts down by each fixed-update interval; starting at zero means the first update runs the
	/// check at once.
	/// </summary>
	Time _updateCooldown;

	[Serialize(Optional = true)]
	public bool IsDiscovered
	{
		get => p_isDiscovered;
		// Only a real change does anything; setting false clears the flag without raising any
		// event.
		set
		{
			if (value != IsDiscovered)
			{
				p_isDiscovered = value;
				if (value)
				{
					Discovered?.Invoke(this, EventArgs.Empty);
					Game?.EventHub.OnLandmarkDiscovered(this);
				}
			}
		}
	}
	bool p_isDiscovered;

	public bool GivesSightForHumans { get; private set; }

	/*****************/
	/*** Functions ***/
	/*****************/
	/// <summary>A landmark of no doodad (a spawned ship) when <paramref name="doodadID"/> is left out.</summary>
	public Landmark(ID<DoodadRules> doodadID = default)
	{
		// The update bucket is set in both constructors, so created and deserialized landmarks
		// share it.
		DoodadID = doodadID;
		FixedUpdateBucket = 20;
	}

	[GenericConstructor]
	public Landmark(GenericSerialReader reader) : base(reader)
	{
		FixedUpdateBucket = 20;
	}

	/// <summary>
	/// Discovery is always copied, while IsFtlPoint is copied only for spawners that remember
	/// physical state.
	/// </summary>
	public override void CopyToStasisComponents(IEnumerable<SceneComponent> components)
	{
		base.CopyToStasisComponents(components);

		foreach (var slmrk in components.OfType<StasisLandmark>())
		{
			slmrk.IsDiscovered = IsDiscovered;
			if (slmrk.StasisSpawner is StasisShipSpawner toDetGuy && toDetGuy.RememberPhysicalState)
				slmrk.IsFtlPoint = IsFtlPoint;	// we stash this because stasis doesn't like Ship references, and StasisSpawner is basically a thin wrapper around Ship so this is fine
		}
	}
	/// <summary>
	/// Only discovery comes back; because it goes through the property, restoring true on an
	/// undiscovered landmark raises Discovered.
	/// </summary>
	public override void CopyFromStasisComponents(IEnumerable<SceneComponent> components)
	{
		base.CopyFromStasisComponents(components);

		foreach (var slmrk in components.OfType<StasisLandmark>())
		{
			IsDiscovered = slmrk.IsDiscovered;
		}
	}

	public virtual bool? IsVisible => IsDiscovered || Ship.IsWithinRadarOfLocalPlayer;

	/// <summary>
	/// Off-screen display is allowed while any selected ship's displayed command follows this ship,
	/// or while the local player's radar circles reach it.
	/// </summary>
	public virtual bool? AllowOffScreen => Sim.PlayerInput.SelectedCommandExecutableShips.Any(s => s.Commands.CurDisplayedCommand is BaseFollowCommand follow && follow.Target == Ship)
		|| Sim.Ships.LocalPlayerRadarCirclesIntersectWith(Ship.DetWorldBoundingCircle);

	/// <summary>
	/// Discovered FTL points that are not hostile to the local player get the FTL colour; null
	/// leaves the default.
	/// </summary>
	public virtual Color? IndicatorColor => IsFtlPoint && IsDiscovered && !Ship.IsEnemiesWithLocalPlayer
		? GameApp.Rules.Game.GameGui.FtlPointColor
		: null;

	/// <summary>
	/// Uses the doodad's description text when the rules are found and have one, otherwise the ship
	/// name; null until discovered.
	/// </summary>
	public virtual string? PlainIndicatorName => IsDiscovered
		? GameApp.Rules.TryGetDoodadRules(DoodadID, out var rules) ? rules.DescriptionKey?.Text ?? Ship.Metadata.PlainShipName : Ship.Metadata.PlainShipName
		: null;

	/// <summary>
	/// Nullable negation: FTL points give ghost false and icon true, discovered non-FTL landmarks
	/// give ghost true and icon false, and undiscovered non-FTL landmarks give null for both.
	/// </summary>
	public virtual bool? ShowDefaultIcon => !ShowGhost;

	public virtual bool? ShowGhost => IsFtlPoint ? false : IsDiscovered ? true : null;

	public virtual bool? ShowPulse => IsDiscovered ? false : null;

	public virtual bool HasSpecialIndicator => false;

	public virtual bool? IncludeInMinimapBounds => Sim.Ships.LocalPlayerRadarCirclesIntersectWith(Ship.DetWorldBoundingCircle);

	public virtual int? Sort => 1;

	public virtual Direction IconRotation => Direction.Zero;

	public virtual bool TryGetIcons([MaybeNullWhen(false)] out ISprite normal, [MaybeNullWhen(false)] out ISprite highlighted, [MaybeNullWhen(false)] out ISprite pressed)
	{
		if (IsFtlPoint && IsDiscovered)
		{
			var od = GameApp.Rules.Game.GameGui.ObjectIndicators;
			normal = od.FtlPointNormalSprite;
			highlighted = od.FtlPointHighlightedSprite;
			pressed = od.FtlPointPressedSprite;
			return true;
		}
		else
		{
			normal = null;
			highlighted = null;
			pressed = null;
			return false;
		}
	}

	public virtual void DrawSpecialIndicator(IntRect pixelRect, Rect uiScreenRect, Color colorScale, float fadeAlpha)
	{
	}

	public virtual bool? IsWithinSightOf(int team) => null;

	/// <summary>
	/// True only for an FTL point that the player's team has on radar and whose owner is not an
	/// enemy of that player.
	/// </summary>
	public bool IsUsableFtlPointFor(int playerIndex)
	{
		if (IsFtlPoint) // then make sure we can jump to it
		{
			if (IsWithinRadarOf(Sim.Mode.GetTeamFromPlayerIndex(playerIndex)) == true &&
				!Sim.Mode.AreEnemies(Ship.Metadata.PlayerIndex, playerIndex))
				return true;
		}

		return false;
	}

	public virtual bool? IsWithinRadarOf(int team) => Sim.Mode.IsLandmarkOnRadarOfTeam(IsDiscovered, team);

	/// <summary>
	/// Never returns false: either true for humans while the flag is set, or null.
	/// </summary>
	public virtual bool? GivesSightFor(int team) => team == Team.Humans && GivesSightForHumans ? true : null;

	bool? ISpecialSignificanceProvider.IsSignificant => true;

	public virtual bool? ShowInterior() => null;



	public static bool IsLandmark(Ship ship) => GetLandmark(ship) != null;

	/// <summary>
	/// Throws on a null ship; returns null when the ship has no active landmark.
	/// </summary>
	public static Landmark? GetLandmark(Ship ship)
	{
		if (ship == null)
			throw new ArgumentNullException(nameof(ship));

		s_shipLandmarks.TryGetValue(ship, out var landmark);
		return landmark;
	}

	/// <summary>
	/// Without a condition this returns the registry list itself, so callers see later additions
	/// and removals; with one, the filter runs lazily.
	/// </summary>
	public static IEnumerable<Landmark> GetLandmarks(SimRoot sim, System.Func<Landmark, bool>? condition = null)
	{
		if (sim == null)
			throw new ArgumentNullException(nameof(sim));

		if (s_simLandmarks.TryGetValue(sim, out var list))
		{
			if (condition != null)
				return list.Where(condition);
			else
				return list;
		}
		else
			return Enumerable.Empty<Landmark>();
	}

	protected sealed override void OnComponentActivated()
	{
		s_shipLandmarks.Add(Ship, this);
		// GetValue creates the simulation's list on first use.
		var simRoster = s_simLandmarks.GetValue(Sim, _ => new List<Landmark>());
		simRoster.Add(this);

		Ship.Metadata.PlayerIndexChanged += OnPlayerIndexChanged;
		Ship.SpecialShipIndicator = this;
		Ship.SpecialSightProvider = this;
		Ship.SpecialSignificanceProvider = this;

		OnComponentActivated2();
	}
	protected virtual void OnComponentActivated2()
	{
	}

	protected sealed override void OnComponentDeactivated()
	{
		// Fails before any other teardown when the landmark is not in its simulation's list.
		if (!s_simLandmarks.TryGetValue(Sim, out var list) || !list.Remove(this))
			throw new Exception("Landmark not registered with SimRoot.");

		s_shipLandmarks.Remove(Ship);

		Ship.Metadata.PlayerIndexChanged -= OnPlayerIndexChanged;
		Ship.SpecialShipIndicator = null;
		Ship.SpecialSightProvider = null;
		Ship.SpecialSignificanceProvider = null;

		OnComponentDeactivated2();
	}
	protected virtual void OnComponentDeactivated2()
	{
	}

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		_updateCooldown -= fixedUpdater.Interval;
		// The cooldown is increased by 1f rather than reset, so any overshoot carries over: with a
		// 0.3 interval it goes 0 → -0.3 (run) → 0.7, 0.4, 0.1, -0.2 (run) → 0.8.
		if (_updateCooldown <= Time.Zero)
		{
			if (Ship.IsWithinSightOfLocalPlayer)
				IsDiscovered = true;

			// Humans get sight only from a discovered landmark that is not their enemy and whose
			// sight circle overlaps a human ship other than itself.
			if (IsDiscovered)
			{
				// determine whether guive away sight to humans
				// we don't do it based on the signals emitted by the ship, because otherwise it causes interesting issues related to things like nebulae

				if (!Ship.IsEnemiesWith(Team.Humans) && Sim.Ships.DetHasIntersectingWith(Ship.Sensors.DetWorldSightCircle,
					predicate: s => s != Ship && s.Metadata.Team == Team.Humans))
				{
					GivesSightForHumans = true;
				}
				else
				{
					GivesSightForHumans = false;
				}
			}
			else
			{
				GivesSightForHumans = false;
			}

			_updateCooldown += 1f;
		}
	}

	void OnPlayerIndexChanged(object? sender, EventArgs e)
	{
		// Passing the ship to the Scrapper player counts as junking it.
		if (Ship.Metadata.PlayerIndex == PlayerIndex.Scrapper)
			OnJunked(Ship);
	}

	/// <summary>
	/// By default the component removes itself from the ship; subclasses can override this.
	/// </summary>
	protected virtual void OnJunked(Ship ship)
	{
		ship.RemoveSpecialComponent(this);
	}
}
}
