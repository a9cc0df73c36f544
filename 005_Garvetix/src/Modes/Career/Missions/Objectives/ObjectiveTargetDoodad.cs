/*
 * Tracks one doodad by map node ID and doodad ID across simulation switches. It exposes the doodad
 * as TargetDoodad only while the current simulation belongs to that node and an object of type
 * TDoodad with that ID is present. It listens to the game's SwitchingSimulation and
 * SwitchedSimulation events. On entering the node it hooks the doodad collection and picks up an
 * existing target, and on leaving it drops the target and unhooks. The Added and Removed events
 * relay these transitions. The target's rules ID is cached and serialized, so a name can still be
 * produced while the doodad is not loaded.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Events;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Modes.Career.Missions.Objectives;

[ReflectiveSerialization(Explicit = true)]
internal class ObjectiveTargetDoodad<TDoodad> where TDoodad : Doodad
{
    /// <summary>
    /// Null until the target has been seen at least once; GetTargetName falls back to these rules
    /// when the doodad is absent.
    /// </summary>
    [Serialize(Optional = true, OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
    private ID<DoodadRules>? _cachedTargetTypeID;

    public GameRoot Game { get; }

    public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

    /// <summary>
    /// Written but not read reflectively, because the generic constructor needs this ID before
    /// ReflectiveRead runs and reads it with ReadFromPath.
    /// </summary>
    [Serialize(Read = false)]
    public ObjectID MapNodeID { get; private set; }

    public MapNode MapNode => Game.Map.Nodes[MapNodeID] ?? throw new InvalidOperationException($"Map node ID {MapNodeID} does not exist.");

    [Serialize(Read = false)]
    public ObjectID DoodadID { get; private set; }

    /// <summary>
    /// With no simulation this is false. While another node is loaded it is reported alive, because
    /// it cannot be checked there. On its own node it is alive when present or held in stasis.
    /// </summary>
    public bool IsAlive
    {
        get
        {
            if (Game.Sim == null)
            {
                return false;
            }
            if (Game.Sim.MapNode?.UniqueID != MapNodeID)
            {
                return true;
            }
            return TargetDoodad != null || Game.Sim.Stasis.IsObjectIDInStasis(DoodadID);
        }
    }

    public TDoodad TargetDoodad { get; private set; }

    public event EventHandler<TDoodad> Added;

    public event EventHandler<TDoodad> Removed;

    public ObjectiveTargetDoodad(GameRoot game, ObjectID mapNodeID, ObjectID doodadID)
    {
        if (game == null)
        {
            throw new ArgumentNullException("game");
        }
        Game = game;
        MapNodeID = mapNodeID;
        DoodadID = doodadID;
        WeakEventHandler.Subscribe<GameRoot, EventArgs>(game, "SwitchedSimulation", OnSwitchedSimulation);
        WeakEventHandler.Subscribe<GameRoot, EventArgs>(game, "SwitchingSimulation", OnSwitchingSimulation);
        if (game.Sim != null)
        {
            // If a simulation is already running, the switched handler is run once so the target
            // is attached now rather than after the next switch.
            OnSwitchedSimulation(null, null);
        }
    }

    public ObjectiveTargetDoodad(GameRoot game, TDoodad doodad)
        : this(game, doodad.Sim.MapNode.UniqueID, doodad.UniqueID)
    {
    }

    [GenericConstructor]
    protected ObjectiveTargetDoodad(GenericSerialReader reader)
        : this(SerialState.CurrentOperation.GetCustomObject<GameRoot>(), reader.ReadFromPath<ObjectID>("MapNodeID"), reader.ReadFromPath<ObjectID>("DoodadID"))
    {
        // Runs after the chained constructor has wired up events, restoring serialized fields such
        // as the cached type ID.
        reader.ReflectiveRead(this);
    }

    public void GetIntegrityHash(IntegrityHash iHash)
    {
        MapNodeID.GetIntegrityHash(iHash);
        DoodadID.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Name lookup order: the live doodad's rules, then the stasis entry's object name when the
    /// target's node is current, then the cached rules, then the localized unknown text.
    /// useUndiscoveredName prefers the undiscovered description and falls back to the normal one.
    /// </summary>
    public string GetTargetName(SimRoot curSim, bool useUndiscoveredName = false)
    {
        if (curSim == null)
        {
            throw new ArgumentNullException("curSim");
        }
        if (TargetDoodad != null)
        {
            if (useUndiscoveredName)
            {
                return TargetDoodad.Rules.UndiscoveredDescriptionKey?.Text ?? TargetDoodad.Rules.DescriptionKey?.Text ?? Strings.GetText("Misc/Unknown");
            }
            return TargetDoodad.Rules.DescriptionKey?.Text ?? Strings.GetText("Misc/Unknown");
        }
        if (MapNodeID == Game.CurrentMapNode.UniqueID)
        {
            string result = curSim.Stasis[DoodadID]?.ObjectName;
            if (result != null)
            {
                return result;
            }
        }
        if (_cachedTargetTypeID.HasValue)
        {
            ID<DoodadRules> id = _cachedTargetTypeID.GetValueOrDefault();
            DoodadRules doodadRules = GameApp.Rules.GetDoodadRules(id);
            if (useUndiscoveredName)
            {
                return doodadRules.UndiscoveredDescriptionKey?.Text ?? doodadRules.DescriptionKey?.Text ?? Strings.GetText("Misc/Unknown");
            }
            return doodadRules.DescriptionKey?.Text ?? Strings.GetText("Misc/Unknown");
        }
        return Strings.GetText("Misc/Unknown");
    }

    /// <summary>
    /// A target on another node can always be focused via its map node; on the current node it can
    /// be focused only if the doodad is present.
    /// </summary>
    public bool CanFocus()
    {
        if (Game.CurrentMapNode.UniqueID != MapNodeID)
        {
            return true;
        }
        return TargetDoodad != null;
    }

    /// <summary>
    /// Returns whether the camera was moved, either to the map node or to the doodad.
    /// </summary>
    public bool OnFocused()
    {
        if (Game.CurrentMapNode.UniqueID != MapNodeID)
        {
            MapNode.FocusCamera();
            return true;
        }
        TDoodad targetDoodad = TargetDoodad;
        if (targetDoodad != null)
        {
            targetDoodad.FocusCamera();
            return true;
        }
        return false;
    }

    private void OnSwitchedSimulation(object sender, EventArgs e)
    {
        // Only a simulation for this node is hooked, and the target is taken only if the ID
        // resolves to a TDoodad.
        if (Game.Sim.MapNode.UniqueID == MapNodeID)
        {
            Game.Sim.Doodads.Added += OnAnyDoodadAdded;
            Game.Sim.Doodads.Removed += OnAnyDoodadRemoved;
            if (Game.Sim[DoodadID] is TDoodad doodad)
            {
                OnTargetDoodadAdded(doodad);
            }
        }
    }

    private void OnSwitchingSimulation(object sender, EventArgs e)
    {
        // Removed fires before the handlers are detached, so listeners see the target leave before
        // the simulation changes.
        if (Game.Sim != null && Game.Sim.MapNode.UniqueID == MapNodeID)
        {
            if (TargetDoodad != null)
            {
                OnTargetDoodadRemoved();
            }
            Game.Sim.Doodads.Added -= OnAnyDoodadAdded;
            Game.Sim.Doodads.Removed -= OnAnyDoodadRemoved;
        }
    }

    private void OnAnyDoodadAdded(Doodad doodad)
    {
        if (doodad.UniqueID == DoodadID && doodad is TDoodad targetDoodad)
        {
            OnTargetDoodadAdded(targetDoodad);
        }
    }

    private void OnAnyDoodadRemoved(Doodad doodad)
    {
        // Compares by reference against the current target, so removals of other doodads are
        // ignored.
        if (doodad == TargetDoodad)
        {
            OnTargetDoodadRemoved();
        }
    }

    private void OnTargetDoodadAdded(TDoodad doodad)
    {
        TargetDoodad = doodad;
        _cachedTargetTypeID = doodad.Rules.ID;
        this.Added?.Invoke(this, doodad);
    }

    private void OnTargetDoodadRemoved()
    {
        // Removed is raised while TargetDoodad still holds the doodad, and the rules ID is
        // refreshed before it is cleared so later name lookups still work.
        this.Removed?.Invoke(this, TargetDoodad);
        _cachedTargetTypeID = TargetDoodad.Rules.ID;
        TargetDoodad = null;
    }
}
