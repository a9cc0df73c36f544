/*
 * Builds a career mission from serialized spawner settings whenever the simulation runs this
 * spawner. Objectives are created first, then the issuing faction is resolved, rewards are
 * generated for the mission's tier range, and fame prerequisites are totalled. Finally the mission
 * goes to the destination chosen by SpawnAt. Player and global destinations are queued through the
 * simulation's deterministic queue, while tag destinations get the mission at once. The
 * spawned-object collection keeps PrevMission, so each mission spawned from it can be linked to
 * the one spawned just before.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.StasisModules;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.Missions;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType("Mission")]
[TrackMultipleReferences]
[ReflectivePortableHashing(Explicit = true)]
class MissionSpawner: SimSpawner {
    [Serialize] [PortableHash]
    public ID<MissionMetatype> Metatype;
    [Serialize] [PortableHash]
    public ObjectiveSpawner[] Objectives;
    [Serialize(Optional = true)] [PortableHash]
    public RewardSpawner[] Rewards;
    [Serialize(Optional = true)] [PortableHash]
    public FactionSource Faction;
    [Serialize(Optional = true)] [PortableHash]
    public ID<FactionRules>? SpecificFaction;
    [Serialize(Optional = true)] [PortableHash]
    public SpawnedObjectSearch FactionTag;
    [Serialize(Optional = true)] [PortableHash]
    public bool OkayIfFactionTagNotFound;
    [Serialize] [PortableHash]
    public SpawnAtType SpawnAt;
    [Serialize(Optional = true)] [PortableHash]
    public SpawnedObjectSearch SpawnAtTag;
    [Serialize(Optional = true)] [PortableHash]
    public bool OkayIfSpawnAtTagNotFound;
    /// <summary>
    /// Base fame requirement; the two tier dictionaries below add to it only when the mission has a
    /// tier range.
    /// </summary>
    [Serialize(Optional = true)] [PortableHash]
    public int FamePrereq;
    [Serialize(Optional = true)] [PortableHash]
    public bool RequirePreviousMission;
    /// <summary>
    /// Indexed by the low end of the tier range, and FamePrereqPerHighTier by the high end. For
    /// example, base 10, low map {1: 5}, high map {3: 20} and range 1..3 give 10 + 5 + 20 = 35. A
    /// tier missing from a supplied map makes the Dictionary indexer throw KeyNotFoundException.
    /// </summary>
    [Serialize(Optional = true)] [PortableHash]
    [KeyValuePairNames("Tier", "Fame")]
    public Dictionary<int, int>? FamePrereqPerLowTier;
    [Serialize(Optional = true)] [PortableHash]
    [KeyValuePairNames("Tier", "Fame")]
    public Dictionary<int, int>? FamePrereqPerHighTier;

    protected override void DoSpawn(SimRoot sim, Rand rand, List<SpawnedObject> parentTree,
        ref uint nextBatchNum, ref uint nextFleetNum, bool loadInstantly,
        List<SpawnedObject> cousins, SpawnedObjectCollection spawnedObjects, HashSet<ID<SpawnFlag>> spawnFlags,
        float areaRadius) {
        // The innermost parent's centre is the reference point for objective placement and tag
        // searches, so parentTree must not be empty.
        Vector2 location = parentTree[^1].Location.Center;
        var m = new Mission(sim.Game, Metatype, null, ObjectID.NewRandom(rand));
        foreach (var objSpawner in Objectives) {
            // A stop signal drops the whole mission: nothing is queued and PrevMission is left
            // untouched.
            var obj = objSpawner.CreateObjective(sim, m, rand, spawnedObjects, location, out bool stop);
            if (stop) {
                return;
            }
            if (obj != null) {
                m.AddObjective(obj);
            }
        }
        // Find out who the mission should be issued against
        using var factionsBuf = TempList<ID<FactionRules>>.Alloc();
        // The enemy factions collected from the objectives are passed to both tag searches below.
        m.GetEnemyFactions(sim, factionsBuf.Value);
        // Drawn once, whatever the branches, so the faction search and the spawn-at search seed
        // FastRand with the same value.
        ulong hash = rand.UInt64();
        switch (Faction) {
            case FactionSource.None:
                m.Faction = null;
                break;
            case FactionSource.Specific:
                m.Faction = SpecificFaction ?? throw new InvalidOperationException("Faction was set to Specific but no SpecificFaction was specified.");
                break;
            case FactionSource.OwnerOfTag:
                if (FactionTag == null) {
                    throw new InvalidOperationException("Faction was set to OwnerOfTag but no FactionTag was specified.");
                }
                if (spawnedObjects.TryFindObject(FactionTag, location, new FastRand(hash), out SpawnedObject faction, factionsBuf.Value)) {
                    m.Faction = faction.Faction;
                } else if (!OkayIfFactionTagNotFound) {
                    throw new InvalidOperationException($"No objects exist yet matching FactionTag {FactionTag}.");
                }
                break;
            case FactionSource.SystemController:
                m.Faction = sim.MapNode.ControllingFaction;
                break;
            case FactionSource.RandomByFactionStrength:
                // Weighted by each faction's strength on this map node, and only factions with
                // positive strength are entered.
                var wheel = new FloatRouletteWheel<ID<FactionRules>>();
                foreach (var fac in GameApp.Rules.Factions) {
                    var strength = sim.MapNode.GetFactionStrength(fac.ID);
                    if (strength > 0) {
                        wheel.Add(fac.ID, strength);
                    }
                }
                m.Faction = wheel.PickRandom(rand).Object;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        // The tier range may be null. Rewards receive it and the resolved faction, so the faction
        // must be settled before this loop.
        var tierRange = m.GetTierRange(sim);
        if (Rewards != null) {
            foreach (var rewSpawner in Rewards) {
                var reward = rewSpawner.CreateReward(m, rand, spawnedObjects, location, tierRange, m.Faction);
                if (reward != null) {
                    m.AddReward(reward);
                }
            }
        }
        m.FamePrereq = FamePrereq;
        if (tierRange is { } range) {
            if (FamePrereqPerLowTier != null) {
                m.FamePrereq += FamePrereqPerLowTier[range.Min];
            }
            if (FamePrereqPerHighTier != null) {
                m.FamePrereq += FamePrereqPerHighTier[range.Max];
            }
        }
        // Read before it is overwritten, so the queued actions link to the mission spawned before
        // this one and not to itself.
        var prevMission = spawnedObjects.PrevMission;
        spawnedObjects.PrevMission = m;
        switch (SpawnAt) {
            case SpawnAtType.Player:
                // Deferred, so a missing previous mission throws when the queued action runs, not
                // during DoSpawn.
                sim.EnqueueDeterministic(default, () => {
                    MissionManager manager = ((CareerGameModeManager)sim.Game.Mode).Missions;
                    manager.AddMission(m);
                    ApplyRequirePreviousMission();
                });
                break;
            case SpawnAtType.SimGlobal:
                sim.EnqueueDeterministic(default, () => {
                    ((CareerSimModeManager)sim.Mode).SimGlobalAvailableMissions.AddMission(m);
                    ApplyRequirePreviousMission();
                });
                break;
            case SpawnAtType.GameGlobal:
                sim.EnqueueDeterministic(default, () => {
                    ((CareerGameModeManager)sim.Game.Mode).GameGlobalAvailableMissions.AddMission(m);
                    ApplyRequirePreviousMission();
                });
                break;
            // Unlike the other targets, the mission is added to the found object immediately.
            case SpawnAtType.Tag: {
                if (SpawnAtTag == null) {
                    throw new InvalidOperationException("SpawnAt was set to Tag but no SpawnAtTag was specified.");
                }
                if (spawnedObjects.TryFindObject(SpawnAtTag, location, new FastRand(hash), out SpawnedObject obj, factionsBuf.Value)) {
                    // SpawnedAt is set before the object's mission support is checked.
                    m.SpawnedAt = (sim.MapNode.UniqueID, obj.UniqueID!.Value);
                    if (obj.Ship != null) {
                        // A ship takes the mission only if its AI exposes a mission provider; the
                        // break skips the throw below.
                        if (obj.Ship.AI?.GetProvidedMissions(null) is {} mobile) {
                            mobile.AddMission(m);
                            ApplyRequirePreviousMission();
                            break;
                        }
                    } else if (obj.StasisSpawner is StasisShipSpawner stasis) {
                        // A stasis ship takes the mission only if it carries an AI mission
                        // provider module.
                        if (stasis.GetStasisModule<AIStasisMissionProviderModule>() is { Missions: var missions }) {
                            missions.AddMission(m);
                            ApplyRequirePreviousMission();
                            break;
                        }
                    }
                    // Reached when a ship has no provider, the stasis ship lacks the module, or
                    // the object is neither a ship nor a stasis ship spawner.
                    throw new InvalidOperationException("Attempted to spawn a mission into an object that doesn't support missions.");
                } else if (!OkayIfSpawnAtTagNotFound) {
                    throw new InvalidOperationException($"No objects exist yet matching SpawnAtTag {SpawnAtTag}.");
                }
                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
        return;

        // Runs only after the mission has been handed to its destination, and uses the prevMission
        // captured before the collection was updated.
        void ApplyRequirePreviousMission() {
            if (RequirePreviousMission) {
                if (prevMission == null) {
                    throw new InvalidOperationException("RequirePreviousMission was specified but no missions have been spawned yet.");
                }
                m.MissionPrereq = prevMission.MissionID;
            }
        }
    }

    /// <summary>
    /// Chooses how DoSpawn sets the mission's faction; Specific and OwnerOfTag need their matching
    /// fields, or DoSpawn throws.
    /// </summary>
    public enum FactionSource {
        None,
        Specific,
        OwnerOfTag,
        SystemController,
        RandomByFactionStrength
    }

    /// <summary>
    /// Chooses where DoSpawn delivers the mission; Tag needs SpawnAtTag, or DoSpawn throws.
    /// </summary>
    public enum SpawnAtType {
        Player,
        SimGlobal,
        GameGlobal,
        Tag,
    }
}
