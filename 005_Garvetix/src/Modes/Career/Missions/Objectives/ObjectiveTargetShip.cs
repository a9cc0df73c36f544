/*
 * Tracks one mission target, named by a map node ID and a ship ID, as it moves between being a
 * live Ship, a stasis spawner, or absent while other simulations run. When the game's active
 * simulation belongs to the target's node, the object subscribes to that sim's ship and
 * registered-spawner add/remove events and binds TargetShip or TargetSpawner when an object with
 * the matching ID appears. When the game is about to switch simulation, it unbinds and
 * unsubscribes. Each bind and unbind copies name, tier, allegiance, faction and fame into
 * serialized cache fields, so the getters can still answer when the target is elsewhere or gone.
 * Deaths are reported through Killed, and surrenders are read from the career sim mode's
 * surrendered lists.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives;

[ReflectiveSerialization(Explicit = true)]
internal class ObjectiveTargetShip
{
    /// <summary>
    /// ShipAdded fires after TargetShip is bound. ShipRemoved fires before the caches are refreshed
    /// and TargetShip is cleared, so its handlers still see the ship through TargetShip.
    /// </summary>
    public event EventHandler<Ship>? ShipAdded;
    public event EventHandler<Ship>? ShipRemoved;
    public event EventHandler<StasisSpawner>? SpawnerAdded;
    public event EventHandler<StasisSpawner>? SpawnerRemoved;
    /// <summary>
    /// Raised from three paths: a queued check after the ship or spawner is removed, a queued
    /// report when the node's sim starts with no target present, and an immediate report when a
    /// parts or player-index change leaves the ship not alive.
    /// </summary>
    public event EventHandler<EventArgs>? Killed;
    public event EventHandler<EventArgs>? Surrendered;
    public event EventHandler<EventArgs>? SurrenderedTo;
    
    public GameRoot Game { get; }
    /// <summary>
    /// The cast throws when Game.Mode is not a CareerGameModeManager, so every member that reaches
    /// GameMode assumes career mode.
    /// </summary>
    public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;
    
    /// <summary>
    /// Written out but not read reflectively; the generic constructor reads it by path before
    /// ReflectiveRead runs.
    /// </summary>
    [Serialize(Read = false)]
    public ObjectID MapNodeID { get; private set; }
    /// <summary>
    /// Throws rather than returning null when the node lookup yields null.
    /// </summary>
    public MapNode MapNode => Game.Map.Nodes[MapNodeID] ?? throw new InvalidOperationException($"Map node ID {MapNodeID} does not exist.");
    
    [Serialize(Read = false)]
    public ObjectID ShipID { get; private set; }
    
    /// <summary>
    /// Snapshots of the target's data. They stay null until a ship or spawner with ShipID has been
    /// bound, and let the getters answer when the target is in another node or has been destroyed.
    /// </summary>
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private string? _cachedTargetName;
            
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private int? _cachedTargetTier;
    
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private int? _cachedTargetAllegiance;
    
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private ID<FactionRules>? _cachedTargetOriginalFaction;
    
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private int? _cachedTargetFame;
    
    [Serialize(Optional = true,
            OverrideSerializer = typeof(NullableSerializer),
            OverrideDeserializer = typeof(NullableSerializer))]
    private int? _cachedTargetMaxFame;
    
    /// <summary>
    /// The ship's true current state, always true if <see cref="TargetSpawner"/> or <see cref="IsAliveInCurrentNode"/>
    /// is true.
    /// </summary>
    public bool IsAlive
    {
        // With no simulation, or with a nonzero ShipID whose node is not the current sim's node,
        // the target cannot be checked and counts as alive. Otherwise the live bindings decide.
        // After a kill clears ShipID, only the bindings count, so the result is false even away
        // from the node.
        get
        {
            if (Game.Sim is null)
                return true;
                
            if (ShipID != default && Game.Sim.MapNode?.UniqueID != MapNodeID)
                return true;
            
            return TargetShip is not null || TargetSpawner is not null;
        }
    }
    
    /// <summary>
    /// Whether the target currently exists in the simulation as a ship or a stasis spawner.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Location))]
    public bool IsAliveInCurrentNode => TargetShip is not null || TargetSpawner is not null;
    
    public Ship? TargetShip { get; private set; }
    public StasisSpawner? TargetSpawner { get; private set; }
    
    /// <summary>
    /// Prefers the ship over the spawner, which makes the MemberNotNullWhen contract on
    /// IsAliveInCurrentNode hold.
    /// </summary>
    public Vector2? Location => TargetShip is not null
        ? TargetShip.Location
        : TargetSpawner is not null
            ? TargetSpawner.Location
            : null;
    
    /// <summary>
    /// Builds a new MetaShip on each access, wrapping whichever object is bound.
    /// </summary>
    public MetaShip? TargetMetaShip => TargetShip is not null
        ? new MetaShip(TargetShip)
        : TargetSpawner is not null
            ? new MetaShip(TargetSpawner)
            : (MetaShip?)null;
    
    /// <summary>
    /// Set whenever a kill is reported through the deferred or immediate paths; the serialization
    /// default is true.
    /// </summary>
    [Serialize(Optional = true, DefaultValue = true)]
    public bool KilledByHumanPlayer { get; private set; }
    
    /// <summary>
    /// Only ever set to true in this class, never cleared.
    /// </summary>
    [Serialize(Optional = true)]
    public bool HasSurrendered { get; private set; }
    
    [Serialize(Optional = true)]
    public bool HasAcceptedPlayerSurrender { get; private set; }

    /// <summary>
    /// Subscribes by event name through WeakEventHandler. When a simulation already exists, it
    /// binds at once by calling the switch handler directly; that handler ignores its arguments,
    /// hence the null values.
    /// </summary>
    public ObjectiveTargetShip(GameRoot game, ObjectID mapNodeID, ObjectID shipID)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        
        Game = game;
        MapNodeID = mapNodeID;
        ShipID = shipID;
        
        WeakEventHandler.Subscribe<GameRoot, EventArgs>(game, "SwitchedSimulation", OnSwitchedSimulation, false);
        WeakEventHandler.Subscribe<GameRoot, EventArgs>(game, "SwitchingSimulation", OnSwitchingSimulation, false);
        
        if (game.Sim is not null)
            OnSwitchedSimulation(null, null!);
    }
    
    /// <summary>
    /// Requires the ship to belong to a sim whose MapNode is set.
    /// </summary>
    public ObjectiveTargetShip(GameRoot game, Ship ship) :
        this(game, ship.Sim.MapNode!.UniqueID, ship.UniqueID) { }
    
    public ObjectiveTargetShip(SimRoot sim, MetaShip ship) :
        this(sim.Game, sim.MapNode!.UniqueID, ship.UniqueID) { }
    
    /// <summary>
    /// Both IDs are read first because the chained constructor needs them and may already bind to
    /// the current sim. ReflectiveRead then overwrites the caches and flags with the saved values.
    /// The GameRoot must have been supplied to the current serial operation.
    /// </summary>
    [GenericConstructor]
    protected ObjectiveTargetShip(GenericSerialReader reader) :
        this(SerialState.CurrentOperation!.GetCustomObject<GameRoot>(),
            reader.ReadFromPath<ObjectID>("MapNodeID"),
            reader.ReadFromPath<ObjectID>("ShipID"))
    {
        reader.ReflectiveRead(this);
    }
    
    /// <summary>
    /// Only the two IDs and the kill flag go into the hash; the caches and surrender flags do not.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        MapNodeID.GetIntegrityHash(iHash);
        ShipID.GetIntegrityHash(iHash);
        KilledByHumanPlayer.GetIntegrityHash(iHash);
    }
    
    /// <summary>
    /// The name comes from the first available source: the live ship, then the current sim's stasis
    /// entry for ShipID (only when this is the target's node), then the cache, then the localized
    /// "Unknown" text.
    /// </summary>
    public string GetPlainTargetName(SimRoot curSim)
    {
        if (curSim is null) throw new ArgumentNullException(nameof(curSim));
        
        if (TargetShip is not null)
            return TargetShip.Metadata.PlainShipName;
        
        if (MapNodeID == curSim.MapNode!.UniqueID && curSim.Stasis[ShipID]?.ObjectName is { } name)
            return name;
        
        return _cachedTargetName ?? Strings.GetText("Misc/Unknown");
    }

    public string GetXmlTargetName(SimRoot curSim)
    {
        string plain = GetPlainTargetName(curSim);
        // Escapes the plain name so it can be placed inside XML markup.
        return StringTools.EscapeForXml(plain);
    }
    
    /// <summary>
    /// Uses the same lookup order as the name. It returns null when no source exists and nothing
    /// was ever cached.
    /// </summary>
    public int? GetTargetTier(SimRoot curSim)
    {
        if (curSim is null) throw new ArgumentNullException(nameof(curSim));
        
        if (TargetShip is { } targetShip)
            return GetShipTier(targetShip);
        
        if (MapNodeID == curSim.MapNode!.UniqueID && curSim.Stasis[ShipID]?.ObjectTier is { } tier)
            return tier;
        
        return _cachedTargetTier;
    }

    public int? GetTargetAllegiance(SimRoot curSim)
    {
        if (curSim is null) throw new ArgumentNullException(nameof(curSim));
        
        if (TargetShip is not null)
            return TargetShip.Metadata.PlayerIndex;
        
        if (MapNodeID == curSim.MapNode!.UniqueID && curSim.Stasis[ShipID]?.ObjectAllegiance is { } all)
            return all;
        
        return _cachedTargetAllegiance;
    }
    
    /// <summary>
    /// Uses only the cache; curSim is checked for null but otherwise unused.
    /// </summary>
    public ID<FactionRules>? GetTargetOriginalFaction(SimRoot curSim)
    {
        if (curSim is null) throw new ArgumentNullException(nameof(curSim));
        return _cachedTargetOriginalFaction;
    }

    /// <summary>
    /// A dead target yields 0/0 even when fame is cached. A live ship gets its values from the
    /// career sim mode, which handles scaling, and gets 0/0 under any other mode.
    /// </summary>
    public void GetTargetFameInfo(SimRoot curSim,
            out int fame, out int maxFame,
            bool applyDifficultyScaling)
    {
        if (curSim is null) throw new ArgumentNullException(nameof(curSim));
        
        if (!IsAlive)
        {
            fame = 0;
            maxFame = 0;
            return;
        }
        
        if (TargetShip is { } targetShip)
        {
            if (curSim.Mode is CareerSimModeManager mode)
            {
                mode.GetShipFameInfo(targetShip, out fame, out maxFame,
                    applyDifficultyScaling: applyDifficultyScaling);
                return;
            }
            
            fame = 0;
            maxFame = 0;
            return;
        }
        
        // The spawner is looked up only when curSim is the target's node. Otherwise fame falls
        // back to the cache and then to 0.
        StasisSpawner? spawner = null;
        
        if (MapNodeID == curSim.MapNode!.UniqueID)
            spawner = curSim.Stasis[ShipID];
        
        fame = spawner?.ObjectFame ?? _cachedTargetFame ?? 0;
        
        // Only fame is scaled; maxFame stays raw. For example, an ObjectFame of 201 with a
        // FameRewardFactor of 1.5 gives 301.5, and the int cast truncates it to 301.
        if (applyDifficultyScaling && curSim.Mode is CareerSimModeManager csmm)
            fame = (int)(fame * csmm.EconDifficulty.FameRewardFactor);
        
        maxFame = spawner?.ObjectMaxFame ?? _cachedTargetMaxFame ?? 0;
    }
    
    /// <summary>
    /// A target in another node can always be focused, because focusing moves the camera to that
    /// map node. Inside the node it needs radar visibility or a discovered landmark. CurrentMapNode
    /// is assumed to be non-null.
    /// </summary>
    public bool CanFocus()
    {
        if (Game.CurrentMapNode!.UniqueID != MapNodeID)
            return true;
        
        if (TargetShip is { IsWithinRadarOfLocalPlayer: true })
            return true;
        
        if (TargetSpawner is not null
         && StasisLandmark.GetLandmark(TargetSpawner)?.IsDiscovered is true)
        {
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Checks the same cases in the same order as CanFocus and returns true only when something
    /// received focus.
    /// </summary>
    public bool OnFocused()
    {
        if (Game.CurrentMapNode!.UniqueID != MapNodeID)
        {
            MapNode.FocusCamera();
            return true;
        }
        
        if (TargetShip is { IsWithinRadarOfLocalPlayer: true } target)
        {
            target.FocusCamera();
            return true;
        }
        
        if (TargetSpawner is not null
         && StasisLandmark.GetLandmark(TargetSpawner) is { IsDiscovered: true } landmark)
        {
            landmark.OnFocusClicked();
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Assumes Game.Sim and its MapNode are non-null. The subscriptions and the spawner-ID
    /// registration made here are undone in OnSwitchingSimulation when the game leaves this node.
    /// </summary>
    private void OnSwitchedSimulation(object? sender, EventArgs e)
    {
        if (Game.Sim.MapNode!.UniqueID == MapNodeID)
        {
            WeakEventHandler.Subscribe<SimShipsManager, Ship>(Game.Sim.Ships, "Added", OnAnyShipAdded, false);
            WeakEventHandler.Subscribe<SimShipsManager, Ship>(Game.Sim.Ships, "Removed", OnAnyShipRemoved, false);
            
            Game.Sim.Stasis.RegisterSpawnerID(ShipID);
            WeakEventHandler.Subscribe<SimStasisManager, StasisSpawner>(Game.Sim.Stasis, "RegisteredSpawnerAdded", OnRegisteredSpawnerAdded, false);
            WeakEventHandler.Subscribe<SimStasisManager, StasisSpawner>(Game.Sim.Stasis, "RegisteredSpawnerRemoved", OnRegisteredAnySpawnerRemoved, false);
            
            // A matching ship is bound only if it is significant and not junk. A ship and a
            // spawner with the ID can both be bound.
            if (Game.Sim[ShipID] is Ship { } targetShip && IsShipAlive(targetShip))
                OnTargetShipAdded(targetShip);
            if (Game.Sim.Stasis[ShipID] is { } targetSpawner)
                OnTargetSpawnerAdded(targetSpawner);
            
            // If the node's sim holds neither object, the target counts as gone. Killed is queued
            // but KilledByHumanPlayer is left unchanged. The report is skipped while a serial
            // operation is running.
            if (TargetShip is null && TargetSpawner is null
                && SerialState.CurrentOperation is null)
            {
                Game.Sim.EnqueueDeterministic(default(ObjectID), () =>
                {
                    Killed?.Invoke(this, EventArgs.Empty);
                });
            }
        }
    }
    
    /// <summary>
    /// Unbinding first lets the caches capture the target's final state while the old sim still
    /// exists. Unbinding here never raises Killed.
    /// </summary>
    private void OnSwitchingSimulation(object? sender, EventArgs e)
    {
        if (Game.Sim is not null && Game.Sim.MapNode!.UniqueID == MapNodeID)
        {
            if (TargetShip is not null)
                OnTargetShipRemoved();
            if (TargetSpawner is not null)
                OnTargetSpawnerRemoved();
            
            WeakEventHandler.Unsubscribe<SimShipsManager, Ship>(Game.Sim.Ships, "Added", OnAnyShipAdded, false);
            WeakEventHandler.Unsubscribe<SimShipsManager, Ship>(Game.Sim.Ships, "Removed", OnAnyShipRemoved, false);
            
            WeakEventHandler.Unsubscribe<SimStasisManager, StasisSpawner>(Game.Sim.Stasis, "RegisteredSpawnerAdded", OnRegisteredSpawnerAdded, false);
            WeakEventHandler.Unsubscribe<SimStasisManager, StasisSpawner>(Game.Sim.Stasis, "RegisteredSpawnerRemoved", OnRegisteredAnySpawnerRemoved, false);
            Game.Sim.Stasis.UnregisterSpawnerID(ShipID);
        }
    }
    
    /// <summary>
    /// A matching ship that is not alive is ignored and stays unbound.
    /// </summary>
    private void OnAnyShipAdded(object? sender, Ship ship)
    {
        if (ship.UniqueID == ShipID && IsShipAlive(ship))
            OnTargetShipAdded(ship);
    }
    
    private void OnAnyShipRemoved(object? sender, Ship ship)
    {
        if (ship == TargetShip)
        {
            OnTargetShipRemoved();
            
            // Captured at removal time, so the queued action uses the player acting at this
            // moment.
            bool humanPlayer = Game.Sim.CurrentActionSourcePlayer is { } source && GameMode.IsHumanPlayerIndex(source);
            
            // Deferred and re-checked: if a ship or spawner with the ID is bound before the action
            // runs, IsAlive is true and no kill is reported.
            Game.Sim.EnqueueDeterministic(default(ObjectID), () =>
            {
                if (!IsAlive)
                {
                    KilledByHumanPlayer = humanPlayer;
                    Killed?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }

    /// <summary>
    /// Spawners are matched by their reserved object ID.
    /// </summary>
    private void OnRegisteredSpawnerAdded(object? sender, StasisSpawner spawner)
    {
        if (spawner.ReservedObjectID == ShipID)
            OnTargetSpawnerAdded(spawner);
    }

    private void OnRegisteredAnySpawnerRemoved(object? sender, StasisSpawner spawner)
    {
        if (spawner == TargetSpawner)
        {
            OnTargetSpawnerRemoved();
            
            bool humanPlayer = Game.Sim.CurrentActionSourcePlayer is { } source && GameMode.IsHumanPlayerIndex(source);
            
            Game.Sim.EnqueueDeterministic(default(ObjectID), () =>
            {
                if (!IsAlive)
                {
                    KilledByHumanPlayer = humanPlayer;
                    Killed?.Invoke(this, EventArgs.Empty);
                }
            });
        }
    }
    
    /// <summary>
    /// Overwrites every cache except the original faction, which is filled only once. Surrender
    /// flags already present in the lists are set silently, without raising Surrendered or
    /// SurrenderedTo.
    /// </summary>
    private void OnTargetShipAdded(Ship ship)
    {
        TargetShip = ship;
        
        _cachedTargetName = ship.Metadata.PlainShipName;
        _cachedTargetTier = GetShipTier(ship);
        _cachedTargetAllegiance = ship.Metadata.PlayerIndex;
        _cachedTargetOriginalFaction ??= FactionRules.GetShipFaction(ship)?.ID;
        
        if (GameMode.SimMode.SurrenderedAIs.Contains(ShipID))
            HasSurrendered = true;
        if (GameMode.SimMode.SurrenderedToAIs.Contains(ShipID))
            HasAcceptedPlayerSurrender = true;
        
        if (Game.Sim.Mode is CareerSimModeManager mode)
        {
            mode.GetShipFameInfo(ship, out int fame, out int maxFame, applyDifficultyScaling: false);
            
            _cachedTargetFame = fame;
            _cachedTargetMaxFame = maxFame;
        }
        
        // Both subscriptions route to OnTargetShipChanged, which re-checks liveness and surrender.
        WeakEventHandler.Subscribe<PartsManager, EventArgs>(ship.Parts, "PartsChanged", OnTargetShipChanged, false);
        WeakEventHandler.Subscribe<ShipMetadata, ValueChangedEventArgs<int>>(ship.Metadata, "PlayerIndexChanged", OnTargetShipChanged, false);
        
        ShipAdded?.Invoke(this, ship);
    }
    
    /// <summary>
    /// Callers must ensure TargetShip is set. The event fires before the handlers are removed and
    /// the caches are refreshed.
    /// </summary>
    private void OnTargetShipRemoved()
    {
        ShipRemoved?.Invoke(this, TargetShip!);
        
        WeakEventHandler.Unsubscribe<PartsManager, EventArgs>(TargetShip!.Parts, "PartsChanged", OnTargetShipChanged, false);
        WeakEventHandler.Unsubscribe<ShipMetadata, ValueChangedEventArgs<int>>(TargetShip!.Metadata, "PlayerIndexChanged", OnTargetShipChanged, false);
        
        _cachedTargetName = TargetShip!.Metadata.PlainShipName;
        // Keeps any tier that is already cached; OnTargetShipAdded normally sets one.
        _cachedTargetTier ??= GetShipTier(TargetShip!);
        _cachedTargetAllegiance = TargetShip.Metadata.PlayerIndex;
        _cachedTargetOriginalFaction ??= FactionRules.GetShipFaction(TargetShip)?.ID;
        
        if (Game.Sim.Mode is CareerSimModeManager mode)
        {
            mode.GetShipFameInfo(TargetShip, out int fame, out int maxFame, applyDifficultyScaling: false);
            
            _cachedTargetFame = fame;
            _cachedTargetMaxFame = maxFame;
        }
        
        TargetShip = null;
    }

    /// <summary>
    /// Records every field the spawner exposes, but keeps an original faction that was already
    /// cached.
    /// </summary>
    private void OnTargetSpawnerAdded(StasisSpawner spawner)
    {
        TargetSpawner = spawner;
        _cachedTargetName = spawner.ObjectName;
        _cachedTargetTier = spawner.ObjectTier;
        _cachedTargetAllegiance = spawner.ObjectAllegiance;
        _cachedTargetOriginalFaction ??= FactionRules.GetFaction(spawner.ObjectAllegiance)?.ID;
        _cachedTargetFame = spawner.ObjectFame;
        _cachedTargetMaxFame = spawner.ObjectMaxFame;
        
        SpawnerAdded?.Invoke(this, spawner);
    }
    
    /// <summary>
    /// Refreshes the caches from the spawner just before it is dropped. Unlike the ship path,
    /// unsubscribing is not needed here.
    /// </summary>
    private void OnTargetSpawnerRemoved()
    {
        SpawnerRemoved?.Invoke(this, TargetSpawner!);
        
        _cachedTargetName = TargetSpawner!.ObjectName;
        _cachedTargetTier = TargetSpawner!.ObjectTier;
        _cachedTargetAllegiance = TargetSpawner.ObjectAllegiance;
        _cachedTargetOriginalFaction ??= FactionRules.GetFaction(TargetSpawner.ObjectAllegiance)?.ID;
        _cachedTargetFame = TargetSpawner.ObjectFame;
        _cachedTargetMaxFame = TargetSpawner.ObjectMaxFame;
        
        TargetSpawner = null;
    }
    
    /// <summary>
    /// A ship that stops being significant or becomes junk is reported as killed at once, without
    /// deferral. ShipID is then cleared, so IsAlive no longer assumes the target is alive
    /// elsewhere.
    /// </summary>
    private void OnTargetShipChanged(object? sender, EventArgs e)
    {
        if (!IsShipAlive(TargetShip!))
        {
            OnTargetShipRemoved();
            
            bool humanPlayer = Game.Sim.CurrentActionSourcePlayer is { } source && GameMode.IsHumanPlayerIndex(source);
            
            KilledByHumanPlayer = humanPlayer;
            Killed?.Invoke(this, EventArgs.Empty);
            ShipID = default;
        }
        
        // Each surrender flag goes from false to true at most once, and its event fires only on
        // that transition.
        if (!HasSurrendered)
        {
            if (GameMode.SimMode.SurrenderedAIs.Contains(ShipID))
            {
                HasSurrendered = true;
                Surrendered?.Invoke(this, EventArgs.Empty);
            }
        }
        if (!HasAcceptedPlayerSurrender)
        {
            if (GameMode.SimMode.SurrenderedToAIs.Contains(ShipID))
            {
                HasAcceptedPlayerSurrender = true;
                SurrenderedTo?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    
    /// <summary>
    /// Here, alive means significant and not junk.
    /// </summary>
    private static bool IsShipAlive(Ship ship) => ship.IsSignificant && !ship.IsJunk;
    
    /// <summary>
    /// Ships spawned from a stasis ship spawner take the tier of the builtin ship their spawner
    /// names; other ships get a tier estimated from DifficultyValue.
    /// </summary>
    private int? GetShipTier(Ship ship)
    {
        if (ship.SpecialStasisHandler is StasisShipSpawner.StasisHandler handler)
            return GameApp.Rules.BuiltinShips[handler.OriginalSpawner.ShipID].Tier;
        else
            return GameMode.GetEstimatedTier(ship.DifficultyValue);
    }
}
