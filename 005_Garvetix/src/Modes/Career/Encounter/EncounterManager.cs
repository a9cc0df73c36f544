/*
 * Runs career-mode encounters inside the simulation. Triggers are circles that AddTrigger stores
 * with a weighted random encounter chosen at that moment, and the whole set can be regenerated
 * from the sector's trigger generator. Each fixed update advances two timers, checks every human
 * player's ship against the triggers, and fires an encounter when a ship newly enters a circle and
 * the cooldown has passed. Spawned encounters raise a shared counter, and each encounter's last
 * counter value limits how soon it can be picked again. The serialized fields hold this state
 * across saves, and GetIntegrityHash adds the timers and trigger circles to the integrity hash.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Career.Encounter
{
  [ReflectiveSerialization(Explicit = true)]
  partial class EncounterManager : CareerSimComponent
  {
    /// <summary>
    /// Read from the current sector type on every access, so it is never stored.
    /// </summary>
    public EncounterManagerRules Rules => GameMode.CurrentSectorType.EncounterRules;

    /// <summary>
    /// Triggers that have not fired yet. A trigger leaves the list when it fires, and the whole
    /// list is cleared on regeneration.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    readonly List<EncounterTrigger> _spawnedEncounterTriggers = new List<EncounterTrigger>();

    /// <summary>
    /// Maps an encounter ID to the value of _triggeredCount just after its last spawn.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true)]
    readonly Dictionary<ID<EncounterRules>, int> _spawnedEncounters = new Dictionary<ID<EncounterRules>, int>();

    /// <summary>
    /// Counts calls to SpawnEncounter and only ever rises.
    /// </summary>
    [Serialize(Optional = true)]
    int _triggeredCount;


    [Serialize(Optional = true)]
    public Time TimeSinceLastEncounter;

    [Serialize(Optional = true)]
    Time _timeSinceLastTriggerRegeneration = default(Time);

    /// <summary>
    /// Ships now inside some trigger, so a trigger fires on entry and not on every update while the
    /// ship stays inside. It is not serialized.
    /// </summary>
    WeakCollection<Ship> _shipsInTriggers = new WeakCollection<Ship>(8, false);

    public EncounterManager(SimRoot sim)
      : base(sim)
    {
      
    }

    public void OnSimStarting(bool loaded)
    {
      // A loaded game keeps its serialized triggers, so only a fresh start generates them.
      if (!loaded)
      {
        RegenerateEncounterTriggers();
      }
    }

    public void RegenerateEncounterTriggers()
    {
      // Clearing first leaves only the newly generated triggers, and the timer restarts so the
      // next forced regeneration is a full interval away.
      _timeSinceLastTriggerRegeneration = 0;
      _spawnedEncounterTriggers.Clear();
      Rules.EncounterTriggersGenerator.Generate(Sim, Sim.Rand, loadInstantly: true, spawnFlags: SimMode.GetSpawnFlags());
    }

    public void AddTrigger(EncounterTrigger trigger)
    {
      // The encounter is chosen now, not when the trigger fires. If none qualifies, the ID is null
      // and the trigger is still stored.
      trigger.EncounterID = PickRandomEncounter(trigger)?.ID;
      _spawnedEncounterTriggers.Add(trigger);
    }

    public void SpawnEncounter(EncounterRules encounter, Halfling.Geometry.Vector2 spawnPos)
    {
      encounter.EncounterGenerator.Generate(sim: Sim, rand: Sim.Rand, loadInstantly: true, rootLoc: spawnPos,
        spawnFlags: SimMode.GetSpawnFlags());
      // Increments before storing: a count of 4 becomes 5 and is stored for this encounter. After
      // two more spawns the count is 7, and 7 - 5 = 2 other spawns.
      _triggeredCount += 1;
      _spawnedEncounters[encounter.ID] = _triggeredCount;
    }

    public void GetIntegrityHash(IntegrityHash iHash)
    {
      TimeSinceLastEncounter.GetIntegrityHash(iHash);
      _timeSinceLastTriggerRegeneration.GetIntegrityHash(iHash);
      // The count is hashed before the circles, so an extra or missing trigger always changes the
      // hash.
      _spawnedEncounterTriggers.Count.GetIntegrityHash(iHash);
      foreach (var trigger in _spawnedEncounterTriggers)
      {
        trigger.TriggerCircle.GetIntegrityHash(iHash);
      }
    }

    protected override void FixedUpdate(Halfling.Timing.FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
    {
      TimeSinceLastEncounter += fixedUpdater.Interval;
      _timeSinceLastTriggerRegeneration += fixedUpdater.Interval;
      var playerShips = Sim.Ships.HumanPlayerShips;
      foreach (var ship in playerShips)
      {
        EncounterTrigger triggered = null;
        // Only the first intersecting trigger in list order counts for each ship.
        foreach (var triggerCircle in _spawnedEncounterTriggers)
        {
          if (ship.DetWorldBoundingCircle.IntersectsWith(ref triggerCircle.TriggerCircle))
          {
            triggered = triggerCircle;
            break;
          }
        }
        if (triggered is null)
        {
          // Leaving every trigger clears the mark, so coming back counts as a new entry.
          _shipsInTriggers.Remove(ship);
          continue;
        }
        // The ship is marked even when the cooldown blocks the encounter, so it has to leave and
        // re-enter before that trigger can fire.
        if (!_shipsInTriggers.Contains(ship))
        {
          _shipsInTriggers.Add(ship);
          // Strictly greater: with a minimum of 30, exactly 30 elapsed is not enough.
          if (TimeSinceLastEncounter > Rules.MinTimeBetweenEncounters)
          {
            EncounterTriggered(triggered, ship);
            TimeSinceLastEncounter = 0;
          }
        }
      }

      // Regeneration drops every unfired trigger, including one a ship is standing in.
      if (_timeSinceLastTriggerRegeneration > Rules.TimeBeforeForcedRegenerate)
      {
        RegenerateEncounterTriggers();
      }
    }

    /// <summary>
    /// A human player's ship entered <paramref name="trigger"/>: the trigger is used up, and its
    /// encounter (if it holds one) spawns in a random direction from the ship, at the encounter's
    /// distance (random shares of the ship's sight and radar radii, plus a random added distance).
    /// Draws from Sim.Rand, so every peer spawns the same.
    /// </summary>
    void EncounterTriggered(EncounterTrigger trigger, Ship ship)
    {
      _spawnedEncounterTriggers.Remove(trigger);
      if (trigger.EncounterID is not { } encounterID)
        return;
      // The ID is looked up in the current rules, and nothing spawns if they no longer list it.
      EncounterRules encounter = Rules.PossibleEncounters.FirstOrDefault(e => e.ID == encounterID);
      if (encounter is null)
        return;

      // If the draws come out 0.5, 0.2 and 100 with a sight radius of 1000 and a radar radius of
      // 3000, the distance is 500 + 600 + 100 = 1200. The default range of 0 adds nothing.
      float distance = Sim.Rand.Single(encounter.RandomSightRadiusRatio) * ship.Sensors.DetWorldSightCircle.Radius
        + Sim.Rand.Single(encounter.RandomRadarRadiusRatio) * ship.Sensors.DetWorldRadarCircle.Radius
        + Sim.Rand.Single(encounter.RandomAddedDistanceFromPlayer);
      // The three distance draws come before the direction draw, and reordering them changes which
      // random number each one uses.
      Halfling.Geometry.Vector2 spawnPos = ship.DetWorldCenter + Halfling.Geometry.Vector2.FromAngle((float)Sim.Rand.Direction()) * distance;
      SpawnEncounter(encounter, spawnPos);
    }

    EncounterRules PickRandomEncounter(EncounterTrigger trigger)
    {
      using (var wheel = Halfling.Pooling.TempFloatRouletteWheel<EncounterRules>.Alloc())
      {
        var tierRange = GameMode.GetMapNodeData(Game.CurrentMapNode).TierRange;
        foreach (var encounter in Rules.PossibleEncounters)
        {
          if (encounter.Conditions is not null)
          {
            // Conditions are tested at the trigger's centre, not at the later spawn point.
            if (!encounter.Conditions.CheckConditions(Sim, 0, trigger.TriggerCircle.Center,
              spawnFlags: SimMode.GetSpawnFlags()))
              continue;
          }
          // An encounter is skipped when its faction's reputation is strictly below the
          // requirement.
          if (encounter.RequiredReputationFaction.HasValue && GameMode.GetFactionReputation(encounter.RequiredReputationFaction.Value) < encounter.RequiredReputation)
            continue;

          if (_spawnedEncounters.ContainsKey(encounter.ID))
          {
            // With a stored value of 5 and a count of 7, the result is 2, so a minimum of 3 skips
            // the encounter. An encounter that has never spawned skips this check.
            int amountTriggeredSince = _triggeredCount - _spawnedEncounters[encounter.ID];
            if (amountTriggeredSince < encounter.MinOtherTriggersBeforeReTrigger)
              continue;
          }
          // Each encounter's chance is its weight divided by the total of all qualifying weights.
          wheel.Add(encounter, encounter.RandomWeight);
        }
        if (wheel.Count > 0)
        {
          var picked = wheel.PickRandom(Sim.Rand).Object;
          return picked;
        }
        // Returned when nothing qualifies, which gives AddTrigger a null ID.
        return null;
      }
    }
  }

  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  class EncounterManagerRules
  {
    [PortableHash, Serialize]
    public float MinTimeBetweenEncounters, TimeBeforeForcedRegenerate;
    [PortableHash, Serialize]
    public float TriggerRadius;
    [PortableHash, Serialize]
    public SimulationGenerator EncounterTriggersGenerator;
    [PortableHash, Serialize]
    public EncounterRules[] PossibleEncounters;
  }

  [ReflectiveSerialization(Explicit = true)]
  [ReflectivePortableHashing(Explicit = true)]
  [TrackMultipleReferences]
  class EncounterRules
  {
    [PortableHash, Serialize]
    public ID<EncounterRules> ID;
    [PortableHash, Serialize(Optional = true)]
    public SimSpawner.SpawnConditions Conditions;
    /// <summary>
    /// Counts other spawns since this one. It is a float compared against an int difference.
    /// </summary>
    [PortableHash, Serialize(Optional = true)]
    public float MinOtherTriggersBeforeReTrigger;
    [PortableHash, Serialize(Optional = true)]
    public float RequiredReputation;
    [PortableHash, Serialize(Optional = true)]
    public ID<Factions.FactionRules>? RequiredReputationFaction;
    [PortableHash, Serialize, Halfling.Developer.Editing.Editable]
    public SimulationGenerator EncounterGenerator;

    [PortableHash, Serialize(Optional = true)]
    public float RandomWeight = 1f;
    [PortableHash, Serialize(Optional = true)]
    public Halfling.Range<float> RandomSightRadiusRatio = 0;
    [PortableHash, Serialize(Optional = true)]
    public Halfling.Range<float> RandomRadarRadiusRatio = 0;
    [PortableHash, Serialize(Optional = true)]
    public Halfling.Range<float> RandomAddedDistanceFromPlayer = 0;
  }

  class EncounterTrigger
  {
    public Halfling.Geometry.Circle TriggerCircle;
    /// <summary>
    /// When this is null, entering the trigger uses it up without spawning anything.
    /// </summary>
    public ID<EncounterRules>? EncounterID;

    public EncounterTrigger(Halfling.Geometry.Circle triggerArea)
    {
      TriggerCircle = triggerArea;
    }
  }
}
