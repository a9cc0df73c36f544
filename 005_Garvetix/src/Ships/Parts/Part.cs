/*
 * Models one ship part in the simulation: its health and how hits, salvage and self-destruction
 * change it, the components it owns, and the path sets, crew, fires and buffs it takes part in.
 * The path contiguity, crew, fire, parts and buff managers report to it through explicit interface
 * members, and it raises an event for each change. While a modification queue is open, component
 * adds and removes are recorded and then applied by a disposable processor, removals first. Queues
 * are opened while deserializing, around batch adds and removes, and between the attaching and
 * attached steps (and detaching and detached). Health is saved as a fraction of max health, so
 * loading rescales it to the current rules.
 */
using System.Collections.ObjectModel;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Fire;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Buffs;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Scene2D;
using Halfling.Timing;
using Halfling.Serialization.Binary;

namespace Garvetix.Ships.Parts;

[TrackMultipleReferences(ExcludeSerializers = [typeof(BinarySerializer)])]
internal partial class Part : CommonBasePart,
    PathContiguityManager.IPartMembers,
    ShipCrew.IPartMembers,
    FireManager.IPartMembers,
    PartsManager.IPartMembers,
    ITarget,
    IGenericSerializable,
    IFocusTarget,
    IBuffReceiver<PartBuffProvider, Part>
{
    /// <summary>
    /// Lifecycle callbacks for components that implement this. On adding, OnAddedToPart comes
    /// first, then OnPartAttaching and OnPartAttached if the part is already on a ship. Removal
    /// runs in reverse: detach callbacks, then OnRemovedFromPart.
    /// </summary>
    public interface IPartComponentMethods
    {
        void OnAddedToPart(Part part);
        void OnRemovedFromPart(Part part);
        
        void OnPartAttaching(Ship ship);
        void OnPartAttached();
        void OnPartDetaching();
        void OnPartDetached(Ship ship);
    }
    
    /// <summary>
    /// Deserialization constructor. It finds the rules through the ship rules ID and then the part
    /// rules ID, and chains to the main constructor, which builds the default components before
    /// saved state is read.
    /// </summary>
    [GenericConstructor]
    protected Part(GenericSerialReader reader) : this(
        GameApp.Rules.GetShipRules(reader.ReadFromPath<ID<ShipRules>>("ShipRulesID")).PartsByID[reader.ReadFromPath<ID<PartRules>>("RulesID")],
        reader.ReadFromPath<IntVector2>("Location"),
        reader.ReadFromPath<int>("Rotation"),
        reader.ReadOptionalFromPath<bool>("SpawnedFromDestroyed", false)
    )
    {
        using SerialState state = SerialState.BeginOperation();

        // Registers this instance under the reader's source key for the serial operation begun
        // above.
        state.TrackObject(reader.SourceKey, this);
        
        // Health is stored as a fraction. A missing numerator or denominator defaults to max
        // health, so a part saved without health loads at full health.
        int healthNumerator = reader.ReadOptionalFromPath("HealthNumerator", Rules.MaxHealth);
        int healthDenominator = reader.ReadOptionalFromPath("HealthDenominator", Rules.MaxHealth);
        // Rescales saved health to the current max health. For example, 50 of 100 loaded with
        // MaxHealth 200 gives a rate of 2 and Health 100. The Health setter then clamps the
        // result.
        float conversionRate = (float)Rules.MaxHealth / healthDenominator;
        Health = (int)(healthNumerator * conversionRate);
        
        // Components added or removed while their state is read are queued. When this using scope
        // ends, after the loop, the queue is applied and the newly added components also read
        // their saved state from this reader.
        using var componentModQueueProcessor = SetupComponentModificationQueue(reader);

        foreach (var component in _components)
        {
            if (component.HasSaveState)
            {
                // Must match the path WriteTo uses. A component with no saved value keeps the
                // state it was created with.
                string resourcePath = "Components/" + component.Rules.SerialID;
                if (reader.HasValueAt(resourcePath))
                    component.ReadFrom(reader.GetReaderAtPath(resourcePath));
            }
        }
    }

    /// <summary>
    /// Writes what the deserialization constructor reads: the rules, place and health, and the
    /// state of each component that has one.
    /// </summary>
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
    {
        writer.WriteToPath("ShipRulesID", Rules.ShipRules.ID);
        writer.WriteToPath("RulesID", Rules.ID);
        writer.WriteToPath("Location", Location);
        writer.WriteToPath("Rotation", Rotation);
        writer.WriteToPath("SpawnedFromDestroyed", SpawnedFromDestroyed);
        // The current max health is written as the denominator, so the constructor can rescale if
        // the rules' max health differs on load.
        writer.WriteToPath("HealthNumerator", Health);
        writer.WriteToPath("HealthDenominator", Rules.MaxHealth);
        foreach (var component in _components)
        {
            if (component.HasSaveState)
                component.WriteTo(writer.GetWriterAtPath("Components/" + component.Rules.SerialID));
        }
    }

    /// <summary>
    /// A part of <paramref name="rules"/> with the components its rules give a built part (those
    /// limited to another rotation left out), at full health, or at 1 health when
    /// <paramref name="defaultToMinHealth"/>. With <paramref name="isDoingTempLightweightUpdate"/>
    /// (a part placed only to be checked) only the lightweight components are made.
    /// </summary>
    public Part(PartRules rules, IntVector2 loc, int rot, bool spawnedFromDestroyed, bool defaultToMinHealth = false,
        bool isDoingTempLightweightUpdate = false) : base(rules, loc, rot)
    {
        // The collections must exist before AddComponents runs below, because it fills the list
        // and the ID lookup.
        _components = new List<PartComponent>();
        _componentsByID = new Dictionary<ID<PartComponentRules>, PartComponent>();
        _contiguousPathSets = new List<(ContiguousPathSet set, IntRect subPart)>();
        _crewPresent = new List<ShipCrew>();
        // Read-only wrappers over the live lists, so they reflect later changes without being
        // rebuilt.
        CrewPresent = _crewPresent.AsReadOnly();
        ContiguousPathSets = _contiguousPathSets.AsReadOnly();
        SpawnedFromDestroyed = spawnedFromDestroyed;
        if (spawnedFromDestroyed)
            Flags |= PartFlags.SpawnedFromDestroyed;
        // Sets the field directly, so no HealthChanged event or clamp happens during construction.
        p_health = defaultToMinHealth ? 1 : rules.MaxHealth;

        // Pooled temporary list, returned when the constructor ends.
        using var components = TempList<PartComponent>.Alloc();
        foreach (var component in rules.PhysicalComponents)
        {
            if (isDoingTempLightweightUpdate && !component.IncludeInLightweightBlueprintUpdates)
                continue;
            // Components limited to one rotation are created only when the part has that rotation.
            if (component.OnlyWithRotation.HasValue && component.OnlyWithRotation.Value != rot)
                continue;
            components.Add(component.CreateComponent());
        }
        // Added as one batch, so every component is in the ID lookup before any of them gets
        // OnAddedToPart.
        if (components.Count > 0)
            AddComponents(components);
    }

    /// <summary>
    /// Arguments are the part, the old health and the new health.
    /// </summary>
    public event Action<Part, int, int>? HealthChanged;
    private readonly List<PartComponent> _components;
    private readonly Dictionary<ID<PartComponentRules>, PartComponent> _componentsByID;
    /// <summary>
    /// Non-null while a modification queue is open. AddComponent(s) and RemoveComponent(s) then
    /// only record (component, add) pairs here.
    /// </summary>
    private TempList<(PartComponent component, bool add)>? _componentModQueue;

    /// <summary>
    /// Each entry pairs a path set with the sub-rectangle of this part that the set covers. The
    /// path contiguity manager maintains it through the explicit interface members.
    /// </summary>
    private readonly List<(ContiguousPathSet set, IntRect subPart)> _contiguousPathSets;
    
    private readonly List<ShipCrew> _crewPresent;
    
    /// <summary>
    /// Created on the first added buff. Until then both it and Buffs are null.
    /// </summary>
    private Dictionary<BuffType, float> _buffs;

    /// <summary>
    /// Number of fires currently reported on this part. The FireIgnited and FireExtinguished events
    /// fire only on the 0→1 and 1→0 transitions.
    /// </summary>
    private int _fireCount;

    private int p_health;
    private PartScriptAccess? p_scriptAccess;

    public event EventHandler<EventArgs>? Destroying;
    public event EventHandler<EventArgs>? Destroyed;

    public event Action<ShipCrew>? CrewmanEntered;
    public event Action<ShipCrew>? CrewmanLeft;

    public event EventHandler<EventArgs>? FireIgnited;
    public event EventHandler<EventArgs>? FireExtinguished;

    public event Action<BuffType, float>? BuffAdded;
    public event Action<BuffType, float>? BuffUpdated;
    public event Action<BuffType, float>? BuffRemoved;
    public event Action<BuffType, PartBuffProvider>? BuffProviderAdded;
    public event Action<BuffType, PartBuffProvider>? BuffProviderRemoved;

    public event Action<Part, PartComponent>? ComponentAdded;
    public event Action<Part, PartComponent>? ComponentRemoved;
    public IReadOnlyList<PartComponent> Components => _components;
    
    #region IPartMembers Members

    public event Action<ContiguousPathSet, IntRect>? AddedToContiguousPathSet;
    public event Action<ContiguousPathSet, IntRect>? RemovedFromContiguousPathSet;

    #endregion

    /// <summary>
    /// The setter clamps to [0, MaxHealth] and reacts only to a real change. For example, with
    /// MaxHealth 100, setting 120 on a part at 100 does nothing, and setting -15 on a part at 20
    /// stores 0 and runs the destroy path.
    /// </summary>
    public int Health
    {
        get => p_health;
        set
        {
            value = value.Clamp(0, Rules.MaxHealth);
            if (value != p_health)
            {
                int oldValue = p_health;
                p_health = value;
                OnHealthChanged(oldValue, p_health);
            }
        }
    }
    
    public bool IsDestroyed => Health == 0;

    /// <summary>
    /// How the part came to be and what is happening to it (built by a player, under construction,
    /// salvaged...).
    /// </summary>
    public PartFlags Flags { get; set; }

    public bool IsUnderConstruction => (Flags & PartFlags.UnderConstruction) != 0;

    /// <summary>
    /// Health lost.
    /// </summary>
    public int Damage => Rules.MaxHealth - Health;

    /// <summary>
    /// The part of the damage done by salvaging it (its resources were taken, not lost).
    /// </summary>
    public int SalvageDamage { get; set; }

    /// <summary>
    /// The share of the part's resources still to be had: its health plus what salvaging took.
    /// </summary>
    public float SalvageFraction => Mathx.Clamp01((float)(Health + SalvageDamage) / Rules.MaxHealth);

    /// <summary>
    /// The share of the part's health lost other than by salvaging (what a repair puts back).
    /// </summary>
    public float NonSalvageDamageFraction => (float)Mathx.Max(0, Damage - SalvageDamage) / Rules.MaxHealth;

    /// <summary>
    /// These Det* members transform through Ship.Physics. The ITarget WorldCenter and WorldRotation
    /// members use the ship's own transform instead. All of them require the part to be on a ship.
    /// </summary>
    public Direction WorldDirection => Ship.TransformRotationToWorld(Direction);

    public Vector2 WorldSize => (Vector2)Size * Ship.UniformScale;

    public Vector2 DetWorldCenter => Ship.Physics.TransformPointToWorld(LocalCenter);

    public Vector2 DetWorldPhysicalCenter => Ship.Physics.TransformPointToWorld(LocalPhysicalCenter);
    
    /// <summary>
    /// 0 at full health, 1 when destroyed.
    /// </summary>
    public float DamageFraction => 1 - (float)Health / Rules.MaxHealth;
    /// <summary>
    /// Partial costs round up. For example, MaxHealth 100, Health 75, FractionalCostToRepair 0.5
    /// and Cost 200 give 0.25 × 0.5 × 200 = 25. The same damage with Cost 90 gives 11.25, which
    /// rounds up to 12.
    /// </summary>
    public int CostToRepair => (int)(DamageFraction * Rules.FractionalCostToRepair * Rules.Cost).Ceiling();

    public ReadOnlyCollection<ShipCrew> CrewPresent { get; }
    
    /// <summary>
    /// Set and cleared by the parts manager through OnMatched and OnUnmatched.
    /// </summary>
    public BlueprintPart? MatchingBlueprintPart { get; private set; }
    
    public bool SuppressDestroyedPartCreation { get; set; }
    
    public bool SuppressDeathHitEffects { get; set; }
    
    public bool SpawnedFromDestroyed { get; set; }

    public ReadOnlyCollection<(ContiguousPathSet set, IntRect subPart)> ContiguousPathSets { get; }

    public bool IsWithinSightOfLocalPlayer => IsWithinSightOfTeam(Game.LocalPlayerState.Team);

    /// <summary>
    /// Whether the local player may salvage this part: the game mode lets them salvage its ship
    /// (see <see cref="Modes.SimModeManager.CanSalvage"/>), and it is not their own ship unless
    /// <paramref name="allowSalvageOwnShip"/>.
    /// </summary>
    public bool CanBeSalvagedByLocalPlayer(bool allowSalvageOwnShip)
    {
        var ship = Ship;
        // A part not in a sim, or a destroyed part, cannot be salvaged.
        if (ship?.Sim == null || IsDestroyed)
            return false;
        int localPlayer = Game.LocalPlayerIndex;
        if (!allowSalvageOwnShip && ship.Metadata.PlayerIndex == localPlayer)
            return false;
        return ship.Sim.Mode.CanSalvage(localPlayer, ship, deterministic: false);
    }

    public bool IsSelected => Sim.PlayerInput.SelectedParts.Contains(this);

    public bool IsOnFire => _fireCount > 0;

    /// <summary>
    /// Depends only on the ship being in a sim, not on health, so a destroyed part still on its
    /// ship counts as alive.
    /// </summary>
    public bool IsAlive => Ship?.Sim != null;

    /// <summary>
    /// Null until the first buff arrives.
    /// </summary>
    public ReadOnlyDictionary<BuffType, float> Buffs { get; private set; }
    
    public override bool HasComponents => _components.Count > 0;

    /// <summary>
    /// Created on first use, then reused.
    /// </summary>
    public PartScriptAccess ScriptAccess => p_scriptAccess ??= new(this);
    
    /// <summary>
    /// Only location, rotation and health feed the hash. Components, flags and buffs do not.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        Location.GetIntegrityHash(iHash);
        Rotation.GetIntegrityHash(iHash);
        Health.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Damage of 0 is ignored. Positive damage on a part that is in a sim resets the ship's
    /// full-refund time, and takes all its health when it breaks when hit
    /// (<see cref="PartFlags.BreaksWhenHit"/>). Negative damage heals the part and does not touch
    /// the refund time.
    /// </summary>
    public void OnHit(int damage)
    {
        if (damage == 0)
            return;

        // Records the time of the last damage on the ship, which OnHit has to be in a sim to do.
        if (damage > 0 && Sim != null)
            Ship!.FullRefundTime = Sim.LogicalTime;

        // Raises the damage to at least the remaining health. For example, a part at 80 hit for 5
        // takes 80 and drops to 0.
        if (damage > 0 && (Flags & PartFlags.BreaksWhenHit) != 0)
            damage = Mathx.Max(damage, Health);
        
        // Negative damage heals through the same setter, which clamps at MaxHealth.
        Health -= damage;
    }

    /// <summary>
    /// As <see cref="OnHit(int)"/>, for damage of <paramref name="damageType"/>: salvage damage
    /// is also counted in <see cref="SalvageDamage"/> (as much of it as the part's health took).
    /// </summary>
    public void OnHit(int damage, ID<DamageType> damageType)
    {
        // Counts only what the health can absorb, computed before the hit. For example, a part at
        // 30 salvaged for 50 adds 30 to SalvageDamage.
        if (damageType == DamageType.Salvage && damage > 0)
            SalvageDamage += Mathx.Min(damage, Health);
        OnHit(damage);
    }

    public void AddComponent(PartComponent component)
    {
        if (component == null)
            throw new ArgumentNullException(nameof(component));

        // While a queue is open, the add is deferred until it is processed.
        if (_componentModQueue is not null)
        {
            _componentModQueue.Add((component, true));
            return;
        }
        
        _components.Add(component);
        // Dictionary.Add throws ArgumentException if a component with the same rules ID is already
        // present.
        _componentsByID.Add(component.Rules.ID, component);
        if (component is IPartComponentMethods methods)
        {
            methods.OnAddedToPart(this);
            // If the part is not on a ship yet, the attach callbacks arrive later through
            // OnShipComponentAttaching and OnComponentAttached.
            if (Ship is not null)
            {
                methods.OnPartAttaching(Ship);
                methods.OnPartAttached();
            }
        }
        ComponentAdded?.Invoke(this, component);
    }

    public void AddComponents(IList<PartComponent> components)
    {
        if (components == null)
            throw new ArgumentNullException(nameof(components));

        if (_componentModQueue is not null)
        {
            for (int i = 0; i < components.Count; i++)
            {
                _componentModQueue.Add((components[i], true));
            }
            return;
        }
        
        // Opens a queue so adds or removes requested by the callbacks below wait until the whole
        // batch is in. Disposal at the end of the method applies them.
        using var componentModQueueProcessor = SetupComponentModificationQueue();
        
        // Every component enters the list and lookup before any callback runs, so a callback can
        // find its siblings through GetComponent.
        for (int i = 0; i < components.Count; i++)
        {
            var component = components[i];
            _components.Add(component);
            _componentsByID.Add(component.Rules.ID, component);
        }
        for (int i = 0; i < components.Count; i++)
        {
            if (components[i] is IPartComponentMethods methods)
            {
                methods.OnAddedToPart(this);
                if (Ship is not null)
                {
                    methods.OnPartAttaching(Ship);
                    methods.OnPartAttached();
                }
            }
            ComponentAdded?.Invoke(this, components[i]);
        }
    }

    public void RemoveComponent(PartComponent component) 
    { 
        if (component == null)
            throw new ArgumentNullException(nameof(component));
        
        if (_componentModQueue is not null)
        {
            _componentModQueue.Add((component, false));
            return;
        }
        
        // The list removes by reference and the lookup by rules ID. Removing an absent component
        // changes neither collection, but the callbacks and event below still run.
        _components.Remove(component);
        _componentsByID.Remove(component.Rules.ID);

        if (component is IPartComponentMethods methods)
        {
            // Detach callbacks run before OnRemovedFromPart, the reverse of the add order.
            if (Ship is not null)
            {
                methods.OnPartDetaching();
                methods.OnPartDetached(Ship);
            }
            methods.OnRemovedFromPart(this);
        }
        ComponentRemoved?.Invoke(this, component);
    }

    public void RemoveComponents(IList<PartComponent> components) 
    { 
        if (components == null)
            throw new ArgumentNullException(nameof(components));
        
        if (_componentModQueue is not null)
        {
            for (int i = 0; i < components.Count; i++)
            {
                _componentModQueue.Add((components[i], false));
            }
            return;
        }
        
        // As in AddComponents, all components leave the collections before any callback runs, and
        // requests made during the callbacks are applied when the queue is disposed.
        using var componentModQueueProcessor = SetupComponentModificationQueue();
        
        for (int i = 0; i < components.Count; i++)
        {
            var component = components[i];
            _components.Remove(component);
            _componentsByID.Remove(component.Rules.ID);
        }
        for (int i = 0; i < components.Count; i++)
        {
            var component = components[i];
            if (component is IPartComponentMethods methods)
            {
                if (Ship is not null)
                {
                    methods.OnPartDetaching();
                    methods.OnPartDetached(Ship);
                }
                methods.OnRemovedFromPart(this);
            }
            ComponentRemoved?.Invoke(this, component);
        }
    }

    #region Resource supplier links
    /// <summary>
    /// Whether this part supplies <paramref name="target"/> (a link kept in the ship's metadata).
    /// </summary>
    public bool IsSupplierTargetingPart(Part target)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        // Links are keyed by PartSaveData made from each part. The part must be on a ship.
        return Ship.Metadata.ResourceSupplierTargets.Contains(new PartSaveData(this), new PartSaveData(target));
    }

    public bool DoesSupplierHaveTarget() => Ship.Metadata.ResourceSupplierTargets.ContainsKey(new PartSaveData(this));

    /// <summary>
    /// Adds the built parts this part supplies to <paramref name="targets"/>.
    /// </summary>
    public void GetSupplierTargets(ICollection<Part> targets)
    {
        if (targets == null) throw new ArgumentNullException(nameof(targets));
        // Saved targets for which the ship has no exact matching Part are skipped.
        if (!Ship.Metadata.ResourceSupplierTargets.TryGetValues(new PartSaveData(this), out var saved))
            return;
        foreach (var psd in saved)
        {
            if (Ship.Parts.GetExactPart(psd) is Part target)
                targets.Add(target);
        }
    }
    #endregion

    public bool TryGetComponent<T>(ID<PartComponentRules> id, out T component) where T : class
    {
        // Returns false both when no component has this ID and when the component is not a T. In
        // both cases the out value is null.
        component = _componentsByID.TryGetValue(id, out var pc) ? pc as T : null;
        return component != null;
    }

    /// <summary>
    /// Unlike TryGetComponent, this throws, and the message tells a missing ID apart from a type
    /// mismatch.
    /// </summary>
    public T GetComponent<T>(ID<PartComponentRules> id) where T : class
    {
        if (_componentsByID.TryGetValue(id, out var component))
        {
            if (component is not T result)
                throw new InvalidOperationException($"Component '{id}' in part '{Rules.ID}' is not of type '{typeof(T)}'.");

            return result;
        }

        throw new InvalidOperationException($"No component named '{id}' in part '{Rules.ID}'.");
    }

    #region Relations

    /// <summary>
    /// Lazily yields the ship's doors at every door location around the part's rect, skipping empty
    /// locations. The part must be on a ship.
    /// </summary>
    public IEnumerable<Door> GetDoors()
    {
        foreach (var doorLoc in DoorsManager.GetAllDoorLocationsFor(Rect))
        {
            var door = Ship!.Doors[doorLoc];
            if (door != null)
                yield return door;
        }
    }

    /// <summary>
    /// Deferred: the ship's fires are checked only as the sequence is enumerated.
    /// </summary>
    public IEnumerable<IntVector2> GetFires()
    {
        foreach (var cell in PhysicalRect)
        {
            if (Ship.Fires.HasFireAt(cell))
                yield return cell;
        }
    }

    /// <summary>
    /// Counts by scanning the physical cells against the ship's fire map, separately from the count
    /// the fire manager reports.
    /// </summary>
    public int CountFires()
    {
        int count = 0;

        foreach (var cell in PhysicalRect)
        {
            if (Ship!.Fires.HasFireAt(cell))
                count++;
        }
        
        return count;
    }

    /// <summary>
    /// Whether this part lies under <paramref name="other"/>: with <paramref name="exactMatch"/>,
    /// it is one of the parts <paramref name="other"/> lays under itself (same rules, place and
    /// rotation, see <see cref="PartInfo.GetUnderlyingConstructions"/>); without, it is any
    /// underlying part (<see cref="PartRules.IsUnderlying"/>) within <paramref name="other"/>'s
    /// rect.
    /// </summary>
    public bool IsUnderlyingOf(PartInfo other, bool exactMatch)
    {
        if (exactMatch)
        {
            PartInfo self = this;
            foreach (var underlying in other.GetUnderlyingConstructions())
            {
                if (underlying.Equals(self))
                    return true;
            }
            return false;
        }
        // The whole rect of this part must lie inside the other's rect.
        return Rules.IsUnderlying && other.Rect.Contains(Rect);
    }

    #endregion
    
    #region Crew Movement Speed
    
    /// <summary>
    /// When on fire, the fire factor replaces the congestion blend entirely.
    /// </summary>
    public float GetCrewSpeedFactor(float congestion, TravelDirection travelDir, bool isOnFire)
    {
        if (isOnFire)
        {
            return Rules.CrewFireSpeedFactor.GetSpeed(travelDir, Rotation);
        }

        // A linear blend from the normal factor at congestion 0 to the congested factor at 1. For
        // example, 1.0 and 0.5 at congestion 0.4 give 0.8.
        return Rules.CrewSpeedFactor.GetSpeed(travelDir, Rotation).Lerp(Rules.CrewCongestedSpeedFactor.GetSpeed(travelDir, Rotation), congestion);
    }
    
    #endregion

    #region Piercing and Armor

    /// <summary>
    /// This and the three methods below blend from the rules' Min value at full health to the Max
    /// value when destroyed. For example, Min 10 and Max 4 at DamageFraction 0.5 give 7.
    /// </summary>
    public float GetInitialPenetrationResistance()
    {
        return Rules.InitialPenetrationResistance.Min.GetValue(this).Lerp(Rules.InitialPenetrationResistance.Max.GetValue(this), DamageFraction);
    }

    public float GetContinuingPenetrationResistance()
    {
        return Rules.ContinuingPenetrationResistance.Min.GetValue(this).Lerp(Rules.ContinuingPenetrationResistance.Max.GetValue(this), DamageFraction);
    }

    public float GetExplosiveDamageAbsorption()
    {
        return Rules.ExplosiveDamageAbsorption.Min.GetValue(this).Lerp(Rules.ExplosiveDamageAbsorption.Max.GetValue(this), DamageFraction);
    }

    public float GetExplosiveDamageResistance()
    {
        return Rules.ExplosiveDamageResistance.Min.GetValue(this).Lerp(Rules.ExplosiveDamageResistance.Max.GetValue(this), DamageFraction);
    }

    #endregion

    #region Buff Providing

    public float? GetBuffProviders(BuffType buffType, IList<PartBuffProvider> providers)
    {
        // Requires a ship. Returns whatever that buff type's manager returns.
        return Ship!.Parts.GetBuffManager(buffType).GetBuffProviders(this, providers);
    }
    
    #endregion
    
    #region Other
    
    /// <summary>
    /// Damage applies after a random delay between minTime and maxTime of sim time, drawn from the
    /// sim's random numbers, so that every peer hits the part in the same tick. The saving
    /// unblocker stays held across the await. If the part has left its ship by then, nothing
    /// happens. The damage equals Cost * SelfDestructDamageMultiplier * 0.02, so a Cost of 500 with
    /// a multiplier of 1 gives 10.
    /// </summary>
    public async void SelfDestruct(Time minTime, Time maxTime) 
    {
        // As an async void method, it returns to the caller at the await, and the caller cannot
        // await it.
        using var unblockSaving = Game.GetSavingUnblocker();
        var sim = Sim!;
        float seconds = sim.Rand.Single(minTime.Sec, maxTime.Sec);

        await sim.UntilLogicalTimeElapsed((Time)seconds);

        if (this.Ship != null)
            OnHit((int)(Rules.Cost * Rules.SelfDestructDamageMultiplier * 0.02f));
    }
    
    /// <summary>
    /// Two parts are connected when any path set of one shares a contiguity number with any path
    /// set of the other. Unlike the cell overloads, this one does not check for a null ship or a
    /// null part.
    /// </summary>
    public bool IsPathContiguousWith(Part part)
    {
        if (Ship != part.Ship)
            return false;
        
        for (int i = 0; i < _contiguousPathSets.Count; i++)
        {
            var ourSet = _contiguousPathSets[i].set;
            for (int j = 0; j < part._contiguousPathSets.Count; j++)
            {
                var theirSet = part._contiguousPathSets[j].set;
                if (ourSet.ContiguityNumber == theirSet.ContiguityNumber)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only sets whose sub-rectangle covers the given cell count, on both sides.
    /// </summary>
    public bool IsPathContiguousWith(IntVector2 ourCell, Part part, IntVector2 theirCell)
    {
        if (Ship == null || Ship != part?.Ship)
            return false;
        
        for (int i = 0; i < _contiguousPathSets.Count; i++)
        {
            if (_contiguousPathSets[i].subPart.Contains(ourCell))
            {
                var ourSet = _contiguousPathSets[i].set;
                for (int j = 0; j < part._contiguousPathSets.Count; j++)
                {
                    if (part._contiguousPathSets[j].subPart.Contains(theirCell))
                    {
                        var theirSet = part._contiguousPathSets[j].set;
                        if (ourSet.ContiguityNumber == theirSet.ContiguityNumber)
                            return true;
                    }
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Only this part's side is restricted to sets covering ourCell.
    /// </summary>
    public bool IsPathContiguousWith(IntVector2 ourCell, Part part)
    {
        if (Ship == null || Ship != part?.Ship)
            return false;
        
        for (int i = 0; i < _contiguousPathSets.Count; i++)
        {
            if (_contiguousPathSets[i].subPart.Contains(ourCell))
            {
                var ourSet = _contiguousPathSets[i].set;
                for (int j = 0; j < part._contiguousPathSets.Count; j++)
                {
                    var theirSet = part._contiguousPathSets[j].set;
                    if (ourSet.ContiguityNumber == theirSet.ContiguityNumber)
                        return true;
                }
            }
        }
        return false;
    }

    // Whether crew can walk from this part to another. The path sets of this version make no
    // difference for airlocks, so the flag does not change the answer.
    public bool HasPathTo(Part part, bool allowAirlockTraversal = true) => IsPathContiguousWith(part);

    /// <summary>
    /// Each cell-taking form forwards to the IsPathContiguousWith overload that takes the same
    /// cells.
    /// </summary>
    public bool HasPathTo(IntVector2 ourCell, Part part, bool allowAirlockTraversal = true) => IsPathContiguousWith(ourCell, part);

    public bool HasPathTo(Part part, IntVector2 theirCell, bool allowAirlockTraversal = true) => IsPathContiguousWith(part, theirCell);

    public bool HasPathTo(IntVector2 ourCell, Part part, IntVector2 theirCell, bool allowAirlockTraversal = true) =>
        IsPathContiguousWith(ourCell, part, theirCell);

    /// <summary>
    /// Only the other part's side is restricted to sets covering theirCell.
    /// </summary>
    public bool IsPathContiguousWith(Part part, IntVector2 theirCell)
    {
        if (Ship == null || Ship != part?.Ship)
            return false;
        
        for (int i = 0; i < _contiguousPathSets.Count; i++)
        {
            var ourSet = _contiguousPathSets[i].set;
            for (int j = 0; j < part._contiguousPathSets.Count; j++)
            {
                if (part._contiguousPathSets[j].subPart.Contains(theirCell))
                {
                    var theirSet = part._contiguousPathSets[j].set;
                    if (ourSet.ContiguityNumber == theirSet.ContiguityNumber)
                        return true;
                }
            }
        }
        return false;
    }
    
    public bool IsWithinSightOfTeam(int team)
    {
        // Team -1 sees every part.
        if (team == -1)
            return true;
        // A part is seen when its ship gives sight to the team and the mode grants the ship sight,
        // or when the team's sight circles meet the part's rotated rect at its physics world
        // center. Outside a sim, nothing is seen.
        if (Sim != null)
            return Ship.GivesSightFor(team) && Sim.Mode.DoesShipHaveSight(Ship) || Sim.Ships.TeamSightCirclesIntersectWith(team, RotRect.CenteredOn(Ship.Physics.TransformPointToWorld(LocalCenter), Size, Ship.Physics.Rotation));

        return false;
    }

    /// <summary>
    /// A null sim matches only with allowNullSim, and then only for a part outside any sim. A
    /// destroyed part never exists.
    /// </summary>
    public bool ExistsInSim(SimRoot sim, bool allowNullSim = false) => (sim != null || allowNullSim) && Sim == sim && !IsDestroyed;
    #endregion

    #region ITarget Implementation
    
    Vector2 ITarget.DetWorldCenter => Ship.Physics.TransformPointToWorld(LocalCenter);
    Vector2 ITarget.WorldCenter => Ship.TransformPointToWorld(LocalCenter);
    Direction ITarget.DetWorldRotation => Ship.Physics.TransformRotationToWorld(Direction);
    Direction ITarget.WorldRotation => Ship.TransformRotationToWorld(Direction);
    Vector2 ITarget.WorldVelocity => Ship.Physics.Body.LinearVelocity;
    Angle ITarget.AngularVelocity => Ship.Physics.Body.AngularVelocity;
    Vector2 ITarget.WorldAcceleration => Ship.Thrusters.WorldLinearAcceleration;
    Angle ITarget.AngularAcceleration => Ship.Thrusters.AngularAcceleration;
    Vector2 ITarget.WorldCenterOfMass => Ship.Physics.Body.WorldCenter;
    /// <summary>
    /// Drag is reported only while the ship has zero thrust, and as 0 otherwise. AngularDrag works
    /// the same way.
    /// </summary>
    float ITarget.LinearDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.LinearDamping : 0;
    float ITarget.AngularDrag => Ship.Thrusters.HasZeroThrust ? Ship.Physics.Body.AngularDamping : 0;

    /// <summary>
    /// Attack and enemy checks defer entirely to the ship.
    /// </summary>
    bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget) => Ship.CanBeAttackedBy(ship, allowSelfTarget);
    bool ITarget.IsEnemiesWith(Ship ship) => Ship.IsEnemiesWith(ship);
    bool ITarget.IsWithinRadarOfTeam(int team) => IsWithinSightOfTeam(team);
    
    #endregion
    
    #region IFocusTarget Members

    /// <summary>
    /// The velocity of the part's center point, which includes the contribution of the ship's spin.
    /// </summary>
    Vector2 IFocusTarget.WorldVelocity => Ship!.Physics.Body.GetLinearVelocityFromLocalPoint(LocalCenter);

    bool IFocusTarget.ExistsInScene(SceneRoot scene) => Ship != null && ((IFocusTarget)Ship).ExistsInScene(scene);

    bool IFocusTarget.IsSignificant => true;

    #endregion

    #region PathContiguityManager.IPartMembers
    void PathContiguityManager.IPartMembers.AddContiguousPathSet(ContiguousPathSet set, IntRect subPart)
    {
        _contiguousPathSets.Add((set, subPart));
        AddedToContiguousPathSet?.Invoke(set, subPart);
    }

    void PathContiguityManager.IPartMembers.RemoveContiguousPathSet(ContiguousPathSet set, IntRect subPart)
    {
        // Removal needs the same set and sub-rectangle pair that was added, and the event is
        // raised even if nothing matched.
        bool removed = _contiguousPathSets.Remove((set, subPart));
        RemovedFromContiguousPathSet?.Invoke(set, subPart);
    }
    #endregion

    #region ShipCrew.IPartMembers
    void ShipCrew.IPartMembers.OnCrewEntered(ShipCrew crewman)
    {
        if (crewman == null)
            throw new ArgumentNullException(nameof(crewman));

        _crewPresent.Add(crewman);
        CrewmanEntered?.Invoke(crewman);
    }

    void ShipCrew.IPartMembers.OnCrewLeft(ShipCrew crewman)
    {
        if (crewman == null)
            throw new ArgumentNullException(nameof(crewman));

        // List.Remove drops only the first matching entry.
        _crewPresent.Remove(crewman);
        CrewmanLeft?.Invoke(crewman);
    }
    #endregion

    #region Fire.PartMembers
    void FireManager.IPartMembers.OnFireAdded()
    {
        _fireCount++;
        if (_fireCount == 1)
            FireIgnited?.Invoke(this, EventArgs.Empty);
    }

    void FireManager.IPartMembers.OnFireRemoved()
    {
        // More removals than additions throw InvalidOperationException.
        _fireCount--;
        if (_fireCount == 0)
            FireExtinguished?.Invoke(this, EventArgs.Empty);
        else if (_fireCount < 0)
            throw new InvalidOperationException("Too many calls to OnFireRemoved().");
    }
    #endregion
    
    #region PartsManager.PartMembers
    void PartsManager.IPartMembers.OnMatched(BlueprintPart matchingPart)
    {
        MatchingBlueprintPart = matchingPart;
    }
    void PartsManager.IPartMembers.OnUnmatched()
    {
        MatchingBlueprintPart = null;
    }
    #endregion

    #region IBuffReceiver<PartBuffProvider> Implementation

    /// <summary>
    /// Buffs are matched against the part's physical cells.
    /// </summary>
    IntRect IBuffReceiver<PartBuffProvider, Part>.Rect => PhysicalRect;

    PartInfo IBuffReceiver<PartBuffProvider, Part>.PartInfo => this;

    /// <summary>
    /// Buffs wraps the same dictionary and is created once, so later changes show through it.
    /// Adding a buff type that is already present throws.
    /// </summary>
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffAdded(BuffType buffType, float buffValue)
    {
        if (_buffs == null)
        {
            _buffs = new();
            Buffs = new(_buffs);
        }
        
        _buffs.Add(buffType, buffValue);
        BuffAdded?.Invoke(buffType, buffValue);
    }
    
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffUpdated(BuffType buffType, float buffValue)
    {
        // The indexer set also inserts a missing key.
        _buffs[buffType] = buffValue;
        BuffUpdated?.Invoke(buffType, buffValue);
    }

    void IBuffReceiver<PartBuffProvider, Part>.OnBuffRemoved(BuffType buffType)
    {
        // The value is read before removal so the event carries the last value. An absent buff
        // type throws KeyNotFoundException.
        float value = _buffs[buffType];
        _buffs.Remove(buffType);
        BuffRemoved?.Invoke(buffType, value);
    }

    void IBuffReceiver<PartBuffProvider, Part>.OnBuffProviderAdded(BuffType buffType, PartBuffProvider provider)
    {
        BuffProviderAdded?.Invoke(buffType, provider);
    }
    
    void IBuffReceiver<PartBuffProvider, Part>.OnBuffProviderRemoved(BuffType buffType, PartBuffProvider provider)
    {
        BuffProviderRemoved?.Invoke(buffType, provider);
    }
    #endregion
    #region SceneNode overrides
    /// <summary>
    /// At 0 health on a ship, Destroying, Destroyed and the mode's OnPartDestroyed run in that
    /// order, before HealthChanged. The mode's damage amount is old minus new, so healing reports a
    /// negative value. For example, going from 20 to 0 reports 20.
    /// </summary>
    private void OnHealthChanged(int oldValue, int newValue)
    {
        var ship = Ship;
        if (newValue == 0 && Ship is not null)
        {
            Destroying?.Invoke(this, EventArgs.Empty);
            Destroyed?.Invoke(this, EventArgs.Empty);
            
            ship.Sim!.Mode.OnPartDestroyed(ship, this);
        }
        HealthChanged?.Invoke(this, oldValue, newValue);
        ship?.Sim?.Mode.OnPartDamaged(ship, this, oldValue - newValue);
    }

    /// <summary>
    /// Registers the part with the buff manager of each receivable buff type. It then opens a queue
    /// so component changes requested during the attach callbacks wait for OnComponentAttached.
    /// </summary>
    protected override void OnShipComponentAttaching(Ship ship)
    {
        if (Rules.ReceivableBuffs != null)
        {
            foreach (var buffType in Rules.ReceivableBuffs)
            {
                ship.Parts.GetBuffManager(buffType).AddBuffReceiver(this);
            }
        }
        
        SetupComponentModificationQueue();
        
        foreach (var component in _components)
        {
            ((IPartComponentMethods)component).OnPartAttaching(ship);
        }
    }

    /// <summary>
    /// After the attached callbacks, applies the queue opened in OnShipComponentAttaching.
    /// </summary>
    protected override void OnComponentAttached(SceneNode node)
    {        
        foreach (var component in _components)
        {
            ((IPartComponentMethods)component).OnPartAttached();
        }
        
        ProcessComponentModificationQueue();
    }

    /// <summary>
    /// Mirrors attaching: the queue opened here holds changes until OnShipComponentDetached has run
    /// the detached callbacks.
    /// </summary>
    protected override void OnComponentDetaching(SceneNode node)
    {
        SetupComponentModificationQueue();
        
        foreach (var component in _components)
        {
            ((IPartComponentMethods)component).OnPartDetaching();
        }
    }

    protected override void OnShipComponentDetached(Ship ship)
    {
        foreach (var component in _components)
        {
            ((IPartComponentMethods)component).OnPartDetached(ship);
        }
        
        // Applied after the detach callbacks and before the part leaves the buff managers.
        ProcessComponentModificationQueue();
        
        if (Rules.ReceivableBuffs != null)
        {
            foreach (var buffType in Rules.ReceivableBuffs)
            {
                ship.Parts.GetBuffManager(buffType).RemoveBuffReceiver(this);
            }
        }
    }

    protected override bool ShipHasDoorAt(IntVector2 cell, TravelDirection dir)
    {
        return Ship!.Doors.HasDoorAt(cell, dir);
    }
    #endregion

    #region Components
    /// <summary>
    /// Opens a fresh pooled queue and returns the processor whose disposal applies it, so callers
    /// use it in a using statement.
    /// </summary>
    private ComponentModQueueProcessor SetupComponentModificationQueue(GenericSerialReader? reader = null)
    {
        _componentModQueue = TempList<(PartComponent component, bool add)>.Alloc();
        return new(this, reader);
    }
    
    private void ProcessComponentModificationQueue(GenericSerialReader? reader = null)
    {
        TempList<(PartComponent component, bool add)>? queue = _componentModQueue;
        // The field is cleared before applying, so the RemoveComponents and AddComponents calls
        // below act immediately instead of queuing again.
        _componentModQueue = null;
        if (queue is not null && queue.Count > 0)
        {
            using var added = TempList<PartComponent>.Alloc();
            using var removed = TempList<PartComponent>.Alloc();
            
            for (int i = 0; i < queue.Count; i++)
            {
                var entry = queue[i];
                var component = entry.component;
                var add = entry.add;
                if (add)
                    added.Add(component);
                else
                    removed.Add(component);
            }
            // Removals are applied before additions.
            if (removed.Count > 0)
                RemoveComponents(removed);
            if (added.Count > 0)
                AddComponents(added);
            
            // A reader is passed only during deserialization. Components that were queued for
            // adding then read their saved state, under a new queue of their own.
            if (reader is not null)
            {
                using var componentModQueueProcessor = SetupComponentModificationQueue(reader);

                foreach (var component in added)
                {
                    if (component.HasSaveState)
                    {
                        string resourcePath = "Components/" + component.Rules.SerialID;
                        if (reader.HasValueAt(resourcePath))
                            component.ReadFrom(reader.GetReaderAtPath(resourcePath));
                    }
                }
            }
        }
        // Returns the queue's pooled list.
        queue.Dispose();
    }

    /// <summary>
    /// A readonly struct, so a using declaration runs the queue processing on disposal without a
    /// heap allocation.
    /// </summary>
    private readonly struct ComponentModQueueProcessor(Part part, GenericSerialReader? reader) : IDisposable
    {
        public void Dispose()
        {
            part.ProcessComponentModificationQueue(reader);
        }
    }
    #endregion
}
