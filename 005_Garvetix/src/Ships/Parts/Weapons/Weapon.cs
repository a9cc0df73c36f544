/*
 * Base part component for weapons: it counts down reload, decides each fixed step whether to fire,
 * raises Triggered when it does, and resolves fire and ship targets. Firing runs in two phases.
 * TryFireAsyncStep reloads and records the wish to fire, then TryFireSyncStep checks readiness,
 * adds a fire interval to the reload timer and sets the toggle state. The sealed part and ship
 * lifecycle hooks resolve linked toggles and emitters, keep a per-part weapon list, sync
 * direct-control bindings with ship metadata and notify the ship's weapon manager; they then call
 * the numbered virtual hooks for subclasses. The weapon also acts as a toggle (on while it fired
 * that step) and as a value (reload progress).
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Physics2D.Dynamics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

internal abstract class Weapon : OperationalChainablePartComponent, IPartComponentTrigger, IPartComponentToggle, IPartComponentValue
{
	public interface ITargetManagerMembers
	{
		void OnPartAttaching(Ship ship);

		void OnPartDetached(Ship ship);
	}

	public interface IWeaponManagerMembers
	{
		void OnWeaponAdded(Weapon weapon);

		void OnWeaponRemoved(Weapon weapon);

		void OnWeaponOperational(Weapon weapon);

		void OnWeaponNonOperational(Weapon weapon);
	}

	/// <summary>
	/// Weapons per part, held weakly so an entry goes away with its part. Entries are added in
	/// OnAddedToPart3 and removed in OnRemovedFromPart3.
	/// </summary>
	private static readonly ConditionalWeakTable<Part, List<Weapon>> s_partWeapons = new ConditionalWeakTable<Part, List<Weapon>>();

	private IPartComponentToggle? _firePermissionToggle;

	private IPartComponentToggle? _autoFireToggle;

	/// <summary>
	/// One slot per rules entry in AmmoCheckEmitters. The array is sized in the constructor, and
	/// its slots are filled only while the weapon is on a part.
	/// </summary>
	private readonly IEmitter?[] _ammoCheckEmitters;

	private IEmitter? _targetingEmitter;

	/// <summary>
	/// The method is bound once in the constructor, so every raycast gets the same delegate
	/// instance.
	/// </summary>
	protected readonly Func<Fixture, Vector2, bool> _raycastForTarget;

	[Serialize(Optional = true)]
	private Time _reloadTimeRemaining;

	/// <summary>
	/// Set in the async step and read in the sync step, so both phases act on the same decision.
	/// </summary>
	private bool _wantsToFire;

	private int? p_dcBinding;

	private bool p_isToggleOn;

	public WeaponRules Rules { get; }

	public TargetManager ExplicitTargets { get; }

	[Serialize(Optional = true)]
	public int? DirectControlBinding
	{
		get
		{
			return p_dcBinding;
		}
		set
		{
			int? oldBinding = p_dcBinding;
			int? newBinding = value;
			// Compares both the value and its presence, so null and 0 count as different bindings.
			if (!(oldBinding.GetValueOrDefault() == newBinding.GetValueOrDefault() && oldBinding.HasValue == newBinding.HasValue))
			{
				p_dcBinding = value;
				if (Ship != null && Rules.AllowDirectControl)
				{
					var dcData = (new PartSaveData(Part), Rules.ID);
					// A binding equal to the default is removed rather than stored. The metadata
					// therefore keeps only overrides, keyed by the part's save data and the rules
					// ID.
					if (value == Rules.DefaultDirectControlBinding)
					{
						Ship.Metadata.WeaponDirectControlBindings.Remove(dcData);
					}
					else
					{
						Ship.Metadata.WeaponDirectControlBindings[dcData] = value;
					}
				}
			}
		}
	}

	public override bool HasSaveState => true;

	public bool ShouldEstimateFirepower
	{
		get
		{
			if (Rules.IsDefensiveOnly)
			{
				return false;
			}
			// When rules name an estimate toggle, that toggle must be on for firepower to count.
			if (Rules.EstimateFirepowerToggle.HasValue)
			{
				IPartComponentToggle toggle = Part.GetComponent<IPartComponentToggle>(Rules.EstimateFirepowerToggle.Value);
				if (!toggle.IsToggleOn)
				{
					return false;
				}
			}
			if (Rules.IsFirepowerEstimationSuppressed(Ship, ExplicitTargets.CurConfirmedTarget?.Target))
			{
				return false;
			}
			return true;
		}
	}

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
				// Raised only when the value actually changes.
				this.ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Both subscribing and unsubscribing throw, so this value can be read but not watched.
	/// </summary>
	event EventHandler<EventArgs>? IPartComponentValue.ValueChanged
	{
		add
		{
			throw new NotSupportedException("Weapons do not support being used as a value source for components that require change notifications.");
		}
		remove
		{
			throw new NotSupportedException("Weapons do not support being used as a value source for components that require change notifications.");
		}
	}

	bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

	/// <summary>
	/// Reload progress from 0 to 1. With a fire interval of 2 and 0.5 remaining, the result is 1 -
	/// 0.25 = 0.75; remaining time at or below zero gives 1.
	/// </summary>
	float IPartComponentValue.Value => Mathx.Clamp01(1.0f - _reloadTimeRemaining / Rules.FireInterval.GetValue(Part));

	public bool IsUnderDirectControl
	{
		get
		{
			if (Rules.AllowDirectControl)
			{
				int? dcBinding = DirectControlBinding;
				// Direct control needs all of these: a binding, ship-level direct-control input,
				// no suppression for the confirmed target, and the rules toggle on when one is
				// named.
				if (dcBinding != null)
				{
					WeaponDirectControlInput? directControlInput = Ship.Weapons.DirectControlInput;
					if (directControlInput != null)
					{
						if (Rules.IsDirectControlSuppressed(Ship, ExplicitTargets.CurConfirmedTarget?.Target))
						{
							return false;
						}
						if (!Rules.AllowDirectControlToggle.HasValue)
						{
							return true;
						}
						IPartComponentToggle toggle = Part.GetComponent<IPartComponentToggle>(Rules.AllowDirectControlToggle.Value);
						return toggle.IsToggleOn;
					}
				}
			}
			return false;
		}
	}

	public event EventHandler<EventArgs>? Triggered;

	public event EventHandler<EventArgs>? ToggleChanged;

	protected Weapon(WeaponRules rules) : base(rules)
	{
		Rules = rules;
		ExplicitTargets = new TargetManager(this);
		// Goes through the setter, which writes to ship metadata only if the weapon already has a
		// ship.
		DirectControlBinding = rules.DefaultDirectControlBinding;
		_ammoCheckEmitters = new IEmitter[rules.AmmoCheckEmitters.Count];
		_raycastForTarget = RaycastForTarget;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		Part.Location.GetIntegrityHash(iHash);
		_reloadTimeRemaining.GetIntegrityHash(iHash);
	}

	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		ExplicitTargets.WriteTo(writer.GetWriterAtPath("ExplicitTargets"));
	}

	public override void ReadFrom(GenericSerialReader reader)
	{
		base.ReadFrom(reader);
		ExplicitTargets.ReadFrom(reader.GetReaderAtPath("ExplicitTargets"));
	}

	public abstract bool IsInCoverage(Vector2 localPoint, bool checkLOS, float? radiusForIdealRange);

	public abstract bool IsInCoverage(Circle localCircle, bool checkLOS, float? radiusForIdealRange);

	public abstract void DrawCoverageArea(Vector2 shipLoc, Direction shipRot, Color colorFactor);

	public virtual void AdjustAimAsyncStep(Time dt, ulong randSeed)
	{
	}

	public virtual void AdjustAimSyncStep()
	{
	}

	public virtual void InstantAimAtTarget()
	{
	}

	public void TryFireAsyncStep()
	{
		IncrementalReload(Sim.FixedUpdater.Interval);
		// Reload runs before the wish is sampled, so a timer that reaches zero this step can fire
		// in the same step's sync phase.
		_wantsToFire = WantsToFire();
	}

	public void TryFireSyncStep()
	{
		if (_wantsToFire && IsReadyToFire())
		{
			// The interval is added rather than assigned, so any overshoot carries over. With an
			// interval of 1 and -0.1 remaining, the next shot is due after 0.9.
			_reloadTimeRemaining += Rules.FireInterval.GetValue(Part);
			this.Triggered?.Invoke(this, EventArgs.Empty);
			// True only in a step where the weapon fired; every other sync step turns it off.
			IsToggleOn = true;
		}
		else
		{
			IsToggleOn = false;
		}
	}

	public virtual ITarget? GetFireTarget(bool checkRange, bool checkProhibited)
	{
		// Tries the confirmed explicit target first, then the direct-control aim-assist target.
		// Each is dropped if it no longer exists in the simulation.
		ITarget? fireTarget = ExplicitTargets.CurConfirmedTarget?.Target;
		if (fireTarget != null && !fireTarget.ExistsInSim(Sim))
		{
			fireTarget = null;
		}
		if (fireTarget == null && IsUnderDirectControl)
		{
			fireTarget = Ship.Weapons.DirectControlInput!.Value.AimAssistTarget;
			if (fireTarget != null && !fireTarget.ExistsInSim(Sim))
			{
				fireTarget = null;
			}
		}
		if (fireTarget != null)
		{
			if (checkRange)
			{
				float targetingRange = GetTargetingEmitter()!.GetCurrentRange();
				Vector2 weaponLocation = WorldPhysicsLocation;
				Vector2 targetCenter = fireTarget.WorldCenter;
				// Compares squared distances. A range of 100 against a target 120 away gives 14400
				// > 10000, so the result is null.
				if (weaponLocation.DistanceSquaredTo(ref targetCenter) > targetingRange.Squared())
				{
					return null;
				}
			}
			if (checkProhibited && Rules.IsTargetProhibited(Ship, fireTarget))
			{
				return null;
			}
		}
		return fireTarget;
	}

	public virtual Ship? GetShipTarget(bool checkRange, bool checkProhibited)
	{
		ITarget? fireTarget = GetFireTarget(checkRange, checkProhibited);
		// The fire target's ship wins. Otherwise the method falls back to the target of the ship's
		// confirmed attack command, applying the same existence, range and prohibition checks.
		Ship? commandTarget = fireTarget?.Ship;
		if (commandTarget != null)
		{
			return commandTarget;
		}
		commandTarget = (Ship.Commands.CurConfirmedCommand as IAttackCommand)?.Target;
		if (commandTarget != null && !commandTarget.ExistsInSim(Sim))
		{
			commandTarget = null;
		}
		if (commandTarget != null)
		{
			if (checkRange)
			{
				float targetingRange = GetTargetingEmitter()!.GetCurrentRange();
				Vector2 weaponLocation = WorldPhysicsLocation;
				Vector2 targetCenter = commandTarget.Physics.WorldCenter;
				if (weaponLocation.DistanceSquaredTo(ref targetCenter) > targetingRange.Squared())
				{
					return null;
				}
			}
			if (checkProhibited && Rules.IsTargetProhibited(Ship, commandTarget))
			{
				return null;
			}
		}
		return commandTarget;
	}

	public virtual bool HasPermissionToFire()
	{
		// Without a permission toggle, permission is always granted.
		return _firePermissionToggle?.IsToggleOn ?? true;
	}

	public bool HasAmmo(bool useAnticipated)
	{
		// A weapon with no ammo-check emitters never runs out.
		if (_ammoCheckEmitters.Length == 0)
		{
			return true;
		}
		// Every emitter must report ammo. All checks share one temporary dictionary keyed by ammo
		// storage, which is disposed when the block ends.
		if (Rules.AmmoCheckRequiresAllEmitters)
		{
			using TempDictionary<IAmmoStorage, int> remainingAmmoPool = TempDictionary<IAmmoStorage, int>.Alloc();
			int totalEmitterCount = _ammoCheckEmitters.Length;
			for (int i = 0; i < totalEmitterCount; i++)
			{
				IEmitter? emitter = _ammoCheckEmitters[i];
				if (!emitter!.HasAmmo(useAnticipated, remainingAmmoPool))
				{
					return false;
				}
			}
			return true;
		}
		// Otherwise one emitter with ammo is enough, and each is checked without a shared
		// dictionary.
		int emitterCount = _ammoCheckEmitters.Length;
		for (int j = 0; j < emitterCount; j++)
		{
			IEmitter? emitter = _ammoCheckEmitters[j];
			if (emitter!.HasAmmo(useAnticipated, null))
			{
				return true;
			}
		}
		return false;
	}

	public float GetStandardRange()
	{
		// Usable only while the weapon is on a part, because the emitter is resolved in
		// OnAddedToPart3 and cleared on removal.
		return _targetingEmitter!.GetStandardRange();
	}

	public float GetStandardIdealRange(float targetRadius)
	{
		return _targetingEmitter!.GetStandardIdealRange(targetRadius);
	}

	public float GetAIFirepowerRating(ReversibleDictionary<Weapon, Part> selfTargetMap, Dictionary<Weapon, float> aiFirepowerRatingCache)
	{
		if (selfTargetMap == null)
		{
			throw new ArgumentNullException("selfTargetMap");
		}
		if (aiFirepowerRatingCache == null)
		{
			throw new ArgumentNullException("aiFirepowerRatingCache");
		}
		// The cache is locked only around lookups and inserts. A weapon is entered at 0 before the
		// weapons targeting its part are summed, so a loop of weapons targeting each other's parts
		// adds nothing more once it leads back to a weapon being rated.
		lock (aiFirepowerRatingCache)
		{
			if (aiFirepowerRatingCache.TryGetValue(this, out var cachedRating))
			{
				return cachedRating;
			}
			aiFirepowerRatingCache.Add(this, 0f);
		}
		float totalRating = Rules.AIFirepowerRating.GetValue(Part);
		// The map is read in reverse: the weapons mapped to this weapon's part are the ones
		// targeting it. Each adds its own rating only if its part passes
		// ShouldAddAIFirepowerRatingFromPart. For example, an own rating of 5 plus one qualifying
		// attacker rated 3 gives 8.
		if (Rules.AddAIFirepowerRatingsWhenTargetedByPartCategories != null && selfTargetMap.TryGetKeys(Part, out var beingTargetedByPartWeapons))
		{
			foreach (Weapon targetedByWeapon in beingTargetedByPartWeapons)
			{
				if (Rules.ShouldAddAIFirepowerRatingFromPart(targetedByWeapon.Part))
				{
					totalRating += targetedByWeapon.GetAIFirepowerRating(selfTargetMap, aiFirepowerRatingCache);
				}
			}
		}
		lock (aiFirepowerRatingCache)
		{
			// Replaces the 0 placeholder with the final sum.
			aiFirepowerRatingCache[this] = totalRating;
		}
		return totalRating;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.Label($"<white>Reload Time Remaining:</white> {_reloadTimeRemaining:0.0#}");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_firePermissionToggle, "FirePermissionToggle");
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent?)_autoFireToggle, "AutoFireToggle");
	}

	public static IEnumerable<Weapon> GetAllOnPart(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		if (s_partWeapons.TryGetValue(part, out List<Weapon>? binding))
		{
			// Returns the stored list itself.
			return binding;
		}
		return Enumerable.Empty<Weapon>();
	}

	public static bool HasOnPart(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException("part");
		}
		if (s_partWeapons.TryGetValue(part, out List<Weapon>? binding))
		{
			return binding.Count > 0;
		}
		return false;
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		// A newly added weapon waits a full fire interval before its first shot.
		_reloadTimeRemaining = Rules.FireInterval.GetValue(part);
		if (Rules.FirePermissionToggle.HasValue)
		{
			_firePermissionToggle = Part.GetComponent<IPartComponentToggle>(Rules.FirePermissionToggle.Value);
		}
		if (Rules.AutoFireToggle.HasValue)
		{
			_autoFireToggle = Part.GetComponent<IPartComponentToggle>(Rules.AutoFireToggle.Value);
		}
		for (int i = 0; i < _ammoCheckEmitters.Length; i++)
		{
			_ammoCheckEmitters[i] = part.GetComponent<IEmitter>(Rules.AmmoCheckEmitters[i]);
		}
		_targetingEmitter = part.GetComponent<IEmitter>(Rules.TargetingEmitter);
		// Creates the part's list the first time a weapon is added to it.
		List<Weapon> weapons = s_partWeapons.GetValue(part, (Part _) => new List<Weapon>());
		weapons.Add(this);
		OnAddedToPart4(part);
	}

	protected virtual void OnAddedToPart4(Part part)
	{
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		_firePermissionToggle = null;
		_autoFireToggle = null;
		for (int i = 0; i < _ammoCheckEmitters.Length; i++)
		{
			_ammoCheckEmitters[i] = null;
		}
		_targetingEmitter = null;
		// Throws if this weapon is not in its part's list.
		if (!s_partWeapons.TryGetValue(part, out List<Weapon>? weapons) || !weapons.Remove(this))
		{
			throw new InvalidOperationException("Wasn't associated with a part.");
		}
		OnRemovedFromPart4(part);
	}

	protected virtual void OnRemovedFromPart4(Part part)
	{
	}

	protected sealed override void OnPartAttaching(Ship ship)
	{
		// When the part joins a ship, a binding saved in that ship's metadata for this part and
		// rules ID replaces the current one.
		if (Rules.AllowDirectControl && ship.Metadata.WeaponDirectControlBindings.TryGetValue((new PartSaveData(Part), Rules.ID), out int? storedDir))
		{
			DirectControlBinding = storedDir;
		}
		((IWeaponManagerMembers)ship.Weapons).OnWeaponAdded(this);
		((ITargetManagerMembers)ExplicitTargets).OnPartAttaching(ship);
	}

	/// <summary>
	/// Undoes OnPartAttaching in reverse order: the target manager first, then the weapon manager.
	/// </summary>
	protected sealed override void OnPartDetached(Ship ship)
	{
		((ITargetManagerMembers)ExplicitTargets).OnPartDetached(ship);
		((IWeaponManagerMembers)ship.Weapons).OnWeaponRemoved(this);
	}

	protected sealed override void OnOperational()
	{
		((IWeaponManagerMembers)Ship.Weapons).OnWeaponOperational(this);
		OnOperational2();
	}

	protected virtual void OnOperational2()
	{
	}

	protected sealed override void OnNonOperational()
	{
		((IWeaponManagerMembers)Ship.Weapons).OnWeaponNonOperational(this);
		// Losing operation resets reload to a full interval and clears the fired state.
		_reloadTimeRemaining = Rules.FireInterval.GetValue(Part);
		IsToggleOn = false;
		OnNonOperational2();
	}

	protected virtual void OnNonOperational2()
	{
	}

	protected virtual void IncrementalReload(Time deltaTime)
	{
		// Counting stops once the timer reaches zero, so it ends at most one step below zero.
		if (_reloadTimeRemaining > (Time)0f)
		{
			_reloadTimeRemaining -= deltaTime;
		}
	}

	protected bool IsReadyToFire()
	{
		// Anticipated ammo is not accepted here, because a shot needs ammo that is available now.
		return _reloadTimeRemaining <= (Time)0f && HasAmmo(useAnticipated: false) && HasPermissionToFire();
	}

	protected virtual bool WantsToFire()
	{
		return IsAutoFiring();
	}

	protected bool IsAutoFiring()
	{
		return _autoFireToggle?.IsToggleOn ?? false;
	}

	/// <summary>
	/// A local choice shown before the network confirms it (see <see cref="AutoFire"/>).
	/// </summary>
	private bool? _displayedAutoFire;

	/// <summary>
	/// Whether the weapon fires on its own: confirmed, the state of the part toggle it takes
	/// auto-fire from (<see cref="WeaponRules.AutoFireToggle"/>); displayed, a local choice
	/// awaiting confirmation, or the same. Setting a confirmed value sets that toggle when it is a
	/// <see cref="UI.PartUIToggle"/> (its first on choice; off, its default or the lowest mode that is
	/// off).
	/// </summary>
	public MPValue<bool> AutoFire
	{
		get
		{
			bool confirmed = IsAutoFiring();
			return new MPValue<bool>(_displayedAutoFire ?? confirmed, confirmed);
		}
		set
		{
			if (value.Confirmed != IsAutoFiring() && _autoFireToggle is UI.PartUIToggle toggle)
			{
				var onChoices = toggle.Rules.ToggledOnChoices;
				// Turning on picks the first listed on-choice, or mode 1 when none are listed.
				if (value.Confirmed)
					toggle.Mode = onChoices is { Count: > 0 } ? onChoices[0] : 1;
				else if (onChoices is null)
					toggle.Mode = 0;
				else
				{
					// Turning off uses the default mode if it is not an on-choice; otherwise it
					// counts up from 0 past on-choices. For example, on-choices {0,1} with default
					// 1 start at 0 and step to 2.
					int mode = onChoices.Contains(toggle.Rules.Default) ? 0 : toggle.Rules.Default;
					while (onChoices.Contains(mode))
						mode++;
					toggle.Mode = mode;
				}
			}
			// A displayed value is kept only while it differs from the confirmed one; otherwise it
			// is cleared so the getter shows the confirmed state.
			_displayedAutoFire = value.Displayed != value.Confirmed ? value.Displayed : null;
		}
	}

	public bool IsDirectControlBindingPressed()
	{
		// Bit n of FireFlags stands for binding n, so binding 2 tests mask 4. Both a binding and
		// direct-control input must exist.
		int mask = 1 << DirectControlBinding!.Value;
		WeaponDirectControlInput input = Ship.Weapons.DirectControlInput!.Value;
		if ((input.FireFlags & mask) == 0)
		{
			return false;
		}
		// A FireOnlyWeapons set limits firing to weapons whose part location is listed.
		if (input.FireOnlyWeapons != null)
		{
			return input.FireOnlyWeapons.Contains(Part.Location);
		}
		return true;
	}

	protected IEmitter? GetTargetingEmitter()
	{
		return _targetingEmitter;
	}

	protected bool RaycastForTarget(Fixture f, Vector2 p)
	{
		// Hits on bodies that are not ships give true.
		if (f.Body.UserData is Ship otherShip)
		{
			if (Rules.IgnoreSourceShipLOSChecks && otherShip == Ship)
			{
				return false;
			}
			// Junk ships give false unless they are this weapon's own ship or its current target.
			if (otherShip.IsJunk && otherShip != Ship && otherShip != GetShipTarget(checkRange: false, checkProhibited: true))
			{
				return false;
			}
			if (((uint)f.CollisionCategories & 4u) != 0)
			{
				// When this weapon cannot damage the hit ship structurally, the result is the
				// inverse of IgnoreFriendlyStructureLOSChecks. Otherwise the result is true only
				// if enemy structure auto-targeting is allowed or the hit ship has no operational
				// parts.
				if (!otherShip.CanBeDamagedBy(Ship, GetShipTarget(checkRange: false, checkProhibited: true), HealthType.Structural))
				{
					return !Rules.IgnoreFriendlyStructureLOSChecks;
				}
				return Rules.AllowEnemyStructureAutoTargeting || otherShip.Parts.OperationalCount == 0;
			}
		}
		return true;
	}
}
