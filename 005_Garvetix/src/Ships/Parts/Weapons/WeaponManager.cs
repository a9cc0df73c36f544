/*
 * Tracks every weapon on one ship and drives their aiming, firing and beam emission each fixed
 * tick. Weapons, emitters, beam emitters and target managers report changes through the explicit
 * interface members, which maintain these lists: all weapons, operational weapons, weapons open to
 * ship-wide targeting, fire-delayed emitters and emitting beams. FixedUpdate culls invalid
 * targets, draws one seed and aims operational weapons, first in parallel chunks and then in a
 * sequential sync pass. FireWeapons and EmitBeams run as separate proxy components in their own
 * update buckets. FireWeapons runs delayed fires and then the parallel and sequential fire
 * attempts, and EmitBeams emits the active beams.
 */
using System.Collections.ObjectModel;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Ships.Commands;
using Halfling.Collections;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

class WeaponManager : ShipComponent, Weapon.IWeaponManagerMembers, Emitter.IWeaponManagerMembers,
    BeamEmitter.IWeaponManagerMembers, TargetManager.IWeaponManagerMembers, IEnumerable<Weapon>
{
    /// <summary>
    /// Every weapon added to the ship, operational or not. Loops over this set follow HashSet
    /// order, not the order the weapons were added.
    /// </summary>
    readonly HashSet<Weapon> _weapons = [ ];
    /// <summary>
    /// The subset that is currently operational, indexed by the parallel steps. It must not change
    /// while a FastParallel.For over it is running.
    /// </summary>
    readonly List<Weapon> _operationalWeapons = [ ];
    /// <summary>
    /// Built once in the constructor and reused every tick, so the parallel loops do not create a
    /// new closure over this instance on each call.
    /// </summary>
    readonly FastParallelAction _adjustAimAsyncStep;
    readonly FastParallelAction _tryFireAsyncStep;
    /// <summary>
    /// Holds, in the order they were added, only weapons whose rules allow both explicit targets
    /// and ship-wide explicit targets.
    /// </summary>
    readonly List<Weapon> _shipWideTargetableWeapons = [ ];
    readonly List<Emitter> _delayedEmitters = [ ];
    readonly List<BeamEmitter> _emittingBeams = [ ];
    /// <summary>
    /// Drawn once per FixedUpdate and passed to each operational weapon's async aim step, so every
    /// weapon gets the same seed for that tick instead of drawing from Rand inside the parallel
    /// loop.
    /// </summary>
    ulong _randSeed;
    /// <summary>
    /// Raised and lowered only by the TargetManager callbacks. A value above zero means at least
    /// one weapon is showing an explicit target.
    /// </summary>
    int _weaponsWithExplicitTargetsDisplayed;

    #region Properties

    public int Count => _weapons.Count;
    public bool AutoRotate { get; set; }
    public ReadOnlyCollection<Weapon> OperationalWeapons { get; }

    /// <summary>
    /// Whether any operational weapon is a salvage weapon (<see cref="WeaponRules.IsSalvageWeapon"/>).
    /// </summary>
    public bool HasOperationalSalvageWeapons
    {
        // A linear scan that stops at the first match. It returns false when there are no
        // operational weapons.
        get
        {
            foreach (Weapon weapon in OperationalWeapons)
            {
                if (weapon.Rules.IsSalvageWeapon)
                    return true;
            }
            return false;
        }
    }

    [Serialize(Optional = true)]
    public Time LastWeaponFireTime { get; private set; }

    public bool HasExplicitTargetsDisplayed => _weaponsWithExplicitTargetsDisplayed > 0;

    public WeaponDirectControlInput? DirectControlInput { get; set; }

    /// <summary>
    /// While set, no weapon of the ship fires (a space station that is not operating keeps its
    /// guns quiet). Aiming goes on, so the weapons are ready when it is cleared.
    /// </summary>
    public bool SuppressAllWeapons { get; set; }

    #endregion

    #region Construction

    public WeaponManager(Ship ship)
    {
        // The overridden FixedUpdate runs in the WeaponManager bucket. The two proxies add firing
        // and beam emission as extra components, each with its own bucket.
        FixedUpdateBucket = FixedUpdateBuckets.WeaponManager;

        ship.Components.Add(new CustomFixedUpdateProxy(FixedUpdateBuckets.BeginWeaponManager, FireWeapons));
        ship.Components.Add(new CustomFixedUpdateProxy(FixedUpdateBuckets.EmitBeams, EmitBeams));

        // A read-only view over the live list, so it reflects later additions and removals.
        OperationalWeapons = _operationalWeapons.AsReadOnly();

        // ReSharper disable twice ConvertClosureToMethodGroup
        _adjustAimAsyncStep = (startIndex, endIndex) => AdjustAimAsyncStep(startIndex, endIndex);
        _tryFireAsyncStep = (startIndex, endIndex) => TryFireAsyncStep(startIndex, endIndex);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Hashes the counts of three collections, then each operational weapon and each delayed
    /// emitter in list order. The same weapons held in a different order give a different hash.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        _weapons.Count.GetIntegrityHash(iHash);
        _operationalWeapons.Count.GetIntegrityHash(iHash);
        _shipWideTargetableWeapons.Count.GetIntegrityHash(iHash);
        foreach (var weapon in _operationalWeapons)
        {
            weapon.GetIntegrityHash(iHash);
        }

        foreach (var delayedEmitter in _delayedEmitters)
        {
            delayedEmitter.GetIntegrityHash(iHash);
        }
    }

    public void ReadFrom(GenericSerialReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        reader.ReflectiveRead(this);
    }

    public void WriteTo(GenericSerialWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.ReflectiveWrite(this);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public IEnumerator<Weapon> GetEnumerator()
    {
        return _weapons.GetEnumerator();
    }

    /// <summary>
    /// A lazy iterator. A weapon is yielded when its rules do not suppress ship-wide targeting for
    /// its current confirmed or displayed target, and it either has no toggle ID or its toggle
    /// component is on. For example, a weapon with a toggle set but switched off is skipped.
    /// </summary>
    public IEnumerable<Weapon> GetShipWideTargetableWeapons(bool confirmed)
    {
        foreach (var weapon in _shipWideTargetableWeapons)
        {
            var realTarget = confirmed
                ? weapon.ExplicitTargets.CurConfirmedTarget?.Target
                : weapon.ExplicitTargets.CurDisplayedTarget?.Target;
            if (weapon.Rules.IsShipWideExplicitTargetingSuppressed(Ship, realTarget)) { continue; }

            if (!weapon.Rules.AllowShipWideExplicitTargetsToggle.HasValue)
            {
                yield return weapon;
                continue;
            }
            var toggle = weapon.Part.GetComponent<Ships.Parts.Logic.IPartComponentToggle>(
                weapon.Rules.AllowShipWideExplicitTargetsToggle.Value);
            if (toggle.IsToggleOn)
            {
                yield return weapon;
            }
        }
    }

    /// <summary>
    /// A null condition includes every weapon. Each included weapon writes its own overlay entries
    /// into the shared dictionaries.
    /// </summary>
    public void GetTargetInfo(Dictionary<TargetOverlayInfo, Time> targets,
        IDictionary<TargetLineOverlayInfo, Time> targetLines, bool isWholeShip, Predicate<Weapon>? condition = null)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(targetLines);
        foreach (var weapon in _weapons)
        {
            if (condition is null || condition(weapon))
            {
                weapon.ExplicitTargets.GetTargetInfo(targets, targetLines, isWholeShip);
            }
        }
    }

    /// <summary>
    /// Collects only targets that are parts on this same ship. Point targets, parts of other ships
    /// and weapons with no target add nothing.
    /// </summary>
    public void GetSelfTargetMap(IDictionary<Weapon, Part> selfTargetMap, bool confirmed)
    {
        ArgumentNullException.ThrowIfNull(selfTargetMap);
        foreach (var weapon in _weapons)
        {
            var realTarget = confirmed
                ? weapon.ExplicitTargets.CurConfirmedTarget?.Target
                : weapon.ExplicitTargets.CurDisplayedTarget?.Target;
            var targetPart = realTarget as Part;
            if (targetPart is not null && targetPart.Ship == Ship)
            {
                selfTargetMap.Add(weapon, targetPart);
            }
        }
    }

    public void InstantAimAtTargets()
    {
        foreach (var weapon in _weapons)
        {
            weapon.InstantAimAtTarget();
        }
    }

    /// <summary>
    /// A target ID every peer allocates in the same order, for targets the simulation itself gives
    /// (the AI's).
    /// </summary>
    public CommandID AllocGlobalTargetID() => Game.AllocGlobalTargetID();

    /// <summary>
    /// A target ID of the local player, for targets the player gives through an input.
    /// </summary>
    public CommandID AllocLocalTargetID() => Game.AllocLocalTargetID();

    /// <summary>
    /// Removes every explicit target that lies on a ship of the given player, confirmed or
    /// displayed (the two sides made peace).
    /// </summary>
    public void ClearAllWeaponTargetsAtPlayerIndex(int playerIndex)
    {
        // One pooled list is reused for all weapons and cleared for each one. Matching targets are
        // collected first and removed afterwards, so ExplicitTargets is not changed while it is
        // being enumerated.
        using var targets = TempList<WeaponTarget>.Alloc();
        foreach (var weapon in _weapons)
        {
            targets.Clear();
            foreach (var target in weapon.ExplicitTargets)
            {
                // A target with no ship, or a null Target, never matches, so it is kept.
                if (target.Target?.Ship is { } targetShip && targetShip.Metadata.PlayerIndex == playerIndex)
                {
                    targets.Add(target);
                }
            }
            for (var i = 0; i < targets.Count; i++)
            {
                weapon.ExplicitTargets.RemoveTarget(targets[i]);
            }
        }
    }

    /// <summary>
    /// The AI firepower rating of the ship: the sum over its operational weapons that count toward
    /// firepower, each with the ratings of the weapons that target its part (confirmed targets).
    /// </summary>
    public float GetTotalFirePower()
    {
        // Builds the confirmed self-target map once. The rating cache is shared by every weapon in
        // this call, so a rating computed for one weapon can be reused by another.
        var selfTargetMap = new ReversibleDictionary<Weapon, Part>();
        GetSelfTargetMap(selfTargetMap, true);
        var ratingCache = new Dictionary<Weapon, float>();

        var total = 0f;
        // With no operational weapons, or none that should estimate firepower, the total stays 0.
        for (var i = 0; i < _operationalWeapons.Count; i++)
        {
            var weapon = _operationalWeapons[i];
            if (weapon.ShouldEstimateFirepower)
            {
                total += weapon.GetAIFirepowerRating(selfTargetMap, ratingCache);
            }
        }
        return total;
    }

    #endregion

    #region Weapon Manager Members

    void Weapon.IWeaponManagerMembers.OnWeaponAdded(Weapon weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        _weapons.Add(weapon);

        // The add and remove paths use the same condition, so a weapon enters and leaves
        // _shipWideTargetableWeapons under the same rule.
        if (weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.AllowShipWideExplicitTargets)
        {
            _shipWideTargetableWeapons.Add(weapon);
        }
    }

    void Weapon.IWeaponManagerMembers.OnWeaponRemoved(Weapon weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);

        if (weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.AllowShipWideExplicitTargets)
        {
            _shipWideTargetableWeapons.Remove(weapon);
        }

        _weapons.Remove(weapon);
    }

    void Weapon.IWeaponManagerMembers.OnWeaponOperational(Weapon weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        _operationalWeapons.Add(weapon);
    }

    void Weapon.IWeaponManagerMembers.OnWeaponNonOperational(Weapon weapon)
    {
        ArgumentNullException.ThrowIfNull(weapon);
        _operationalWeapons.Remove(weapon);
    }

    void Emitter.IWeaponManagerMembers.AddFireDelayedEmitter(Emitter emitter)
    {
        ArgumentNullException.ThrowIfNull(emitter);
        _delayedEmitters.Add(emitter);
    }

    void Emitter.IWeaponManagerMembers.RemoveFireDelayedEmitter(Emitter emitter)
    {
        ArgumentNullException.ThrowIfNull(emitter);
        _delayedEmitters.Remove(emitter);
    }

    void Emitter.IWeaponManagerMembers.OnEmitterFired(Emitter emitter)
    {
        // Records the simulation's logical time of the most recent emitter firing. This value is
        // serialized, and missing saved data is allowed.
        LastWeaponFireTime = Sim.LogicalTime;
    }

    void BeamEmitter.IWeaponManagerMembers.AddEmittingBeam(BeamEmitter beamEmitter)
    {
        _emittingBeams.Add(beamEmitter);
    }

    void BeamEmitter.IWeaponManagerMembers.RemoveEmittingBeam(BeamEmitter beamEmitter)
    {
        _emittingBeams.Remove(beamEmitter);
    }

    void TargetManager.IWeaponManagerMembers.OnWeaponGainedExplicitTargetDisplayed()
    {
        _weaponsWithExplicitTargetsDisplayed++;
    }

    void TargetManager.IWeaponManagerMembers.OnWeaponLostExplicitTargetDisplayed()
    {
        // Each loss must pair with an earlier gain. Dropping below zero throws instead of leaving
        // a negative count.
        _weaponsWithExplicitTargetsDisplayed--;
        if (_weaponsWithExplicitTargetsDisplayed < 0)
        {
            throw new Exception("Too many calls to OnWeaponLostExplicitTargetDisplayed.");
        }
    }

    #endregion

    /// <summary>
    /// Targets are culled before aiming so the aim steps see only valid targets. The async steps
    /// may run on several workers at once. The sync steps then run one by one in list index order.
    /// </summary>
    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        foreach (var weapon in _weapons)
        {
            weapon.ExplicitTargets.CullInvalid();
        }
        _randSeed = Rand.UInt64();
        FastParallel.For(0, _operationalWeapons.Count, _adjustAimAsyncStep, 8);
        for (var i = 0; i < _operationalWeapons.Count; i++)
        {
            _operationalWeapons[i].AdjustAimSyncStep();
        }
    }

    void AdjustAimAsyncStep(int startIndex, int endIndex)
    {
        for (var i = startIndex; i < endIndex; i++)
        {
            // Each weapon receives the tick interval and the shared per-tick seed.
            _operationalWeapons[i].AdjustAimAsyncStep(Sim.FixedUpdater.Interval, _randSeed);
        }
    }

    void FireWeapons(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Suppression skips both delayed fires and fire attempts for this tick. Aiming in
        // FixedUpdate still runs, and EmitBeams does not check this flag.
        if (SuppressAllWeapons) return;
        if (_delayedEmitters.Count > 0)
        {
            // Iterates a snapshot, so firing cannot disturb the loop even if it adds to or removes
            // from _delayedEmitters.
            using var delayedEmitters = TempList<Emitter>.Alloc();
            delayedEmitters.AddRange(_delayedEmitters);

            for (var i = 0; i < delayedEmitters.Count; i++)
            {
                var delayedEmitter = delayedEmitters[i];
                // Non-operational delayed emitters stay in the list and are only skipped.
                if (delayedEmitter.IsOperational)
                {
                    ((IEmitterMembers)delayedEmitter).DoDelayedFire();
                }
            }
        }
        if (_operationalWeapons.Count > 0)
        {
            // The async fire step runs in parallel over the live list. The sync step then walks a
            // snapshot and checks IsOperational again for each weapon, so a weapon that stopped
            // being operational after the snapshot is skipped.
            FastParallel.For(0, _operationalWeapons.Count, _tryFireAsyncStep, 8);
            using var weapons = TempList<Weapon>.Alloc();
            weapons.AddRange(_operationalWeapons);
            for (var i = 0; i < weapons.Count; i++)
            {
                var weapon = weapons[i];
                if (weapon.IsOperational)
                {
                    weapon.TryFireSyncStep();
                }
            }
        }
    }

    void EmitBeams(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Iterates a snapshot of the emitting beams. No operational check is made here.
        if (_emittingBeams.Count > 0)
        {
            using var emittingBeams = TempList<BeamEmitter>.Alloc();
            emittingBeams.AddRange(_emittingBeams);

            for (var i = 0; i < emittingBeams.Count; i++)
            {
                ((IBeamEmitterMembers)emittingBeams[i]).DoEmitBeam();
            }
        }
    }

    void TryFireAsyncStep(int startIndex, int endIndex)
    {
        for (var i = startIndex; i < endIndex; i++)
        {
            _operationalWeapons[i].TryFireAsyncStep();
        }
    }

    #region Member Interfaces

    /// <summary>
    /// These interfaces give the manager access to the per-tick actions it triggers, DoEmitBeam and
    /// DoDelayedFire, on emitters.
    /// </summary>
    public interface IBeamEmitterMembers
    {
        void DoEmitBeam();
    }

    public interface IEmitterMembers
    {
        void DoDelayedFire();
    }

    #endregion
}
