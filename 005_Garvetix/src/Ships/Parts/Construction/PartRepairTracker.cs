using Garvetix.Data;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Construction {

  /// <summary>
  /// Keeps track of what resources a part needs for repair.
  /// Added as a PartComponent when a non-salvage part is damaged, and removed again when the damage is fully repaired.
  /// </summary>
  [ReflectiveSerialization(Explicit = true)]
  class PartRepairTracker : PartComponent {

    /// <summary>
    /// The Part -> PartRepairTracker mapping for every part that's currently damaged
    /// </summary>
    static readonly ConditionalWeakTable<Part, PartRepairTracker> s_trackers = new ConditionalWeakTable<Part, PartRepairTracker>();

    /// <summary>
    /// Set only around the health write in DoRepair, so OnPartHealthChanged can tell this
    /// component's own repair from outside damage and leave the resource counts alone.
    /// </summary>
    bool _doingRepair;

    /// <summary>
    /// Rules shared for all RepairTrackers of parts built using the same PartRules
    /// (usually, all parts of the same kind, e.g. all Medium Plate Blocks)
    /// </summary>
    public class RepairTrackerRules : PartComponentRules {

      static readonly ConditionalWeakTable<PartRules, RepairTrackerRules> s_rulesByPart = new ConditionalWeakTable<PartRules, RepairTrackerRules>();

      public static RepairTrackerRules GetRulesForPart(PartRules part) {
        if (part == null) {
          throw new ArgumentNullException(nameof(part));
        }

        //This uses a caching helper class rather than CreateComponent to make it easier
        //to ensure that it never seralizes the same object twice.
        return s_rulesByPart.GetValue(part, pr => {
          using var op = SerialState.BeginOperation();
          // The custom objects must be set before construction, because the rules object reads its
          // ID and owning PartRules from the current serial operation.
          op.SetCustomObject<ID<PartComponentRules>>(new ID<PartComponentRules>("RepairTracker"));
          op.SetCustomObject(pr);
          
          var newRules = new RepairTrackerRules();
          newRules.SetSerialID(null);
          return newRules;
        });
      }
    }


    /// <summary>
    /// The number of health that are currently repairable,
    /// limited but the repair resources available.
    /// </summary>
    public int MaxRepairHealth {
      get {
        float healthPercent = 1f;
        bool builtByPlayer = (Part.Flags & PartFlags.BuiltByPlayer) != 0;
        // Health is capped by the least-supplied resource. For example, with cost 10 and 4 still
        // needed, that resource allows 60% health.
        foreach (var (resource, resourceCount) in Part.Rules.Resources) {
          ResourceRules resourceRules = resource.GetResourceRules();
          int resourceCost = Sim.Mode.GetRepairCost(resourceRules, resourceCount, 1, builtByPlayer);
          // Resources with zero repair cost are skipped, which also avoids dividing by zero.
          if (resourceCost > 0) {
            int resourceGathered = _resourcedNeeded.GetCount(resource);
            float healthFromResource = 1f - (float)resourceGathered / resourceCost;
            healthPercent = Mathx.Min(healthFromResource, healthPercent);
          }
        }

        // The cast truncates, so 0.6 of 25 max health gives 15.
        return (int)(healthPercent * Part.Rules.MaxHealth);
      }
    }


    public override bool HasSaveState {
      get {
        return true;
      }
    }

    /// <summary>
    /// The alias keeps saves that use the older field name loadable. A missing entry reads as zero
    /// needed.
    /// </summary>
    [Serialize(Optional = true, ReadContentOnly = true, Alias = "StoredResources")]
    readonly Dictionary<ID<ResourceRules>, int> _resourcedNeeded = new Dictionary<ID<ResourceRules>, int>();


    public PartRepairTracker(PartRules partRules)
      : base(RepairTrackerRules.GetRulesForPart(partRules)) {
    }

    public void DoRepair(Time dt) {
      // RepairDuration is the time for a full repair. The fallback scales the per-health default
      // by MaxHealth.
      Time repairDuration = Part.Rules.RepairDuration ?? (Ship.Rules.DefaultRepairDurationPerHealth * Part.Rules.MaxHealth);
      // Rounding up means every tick repairs at least 1 health while dt is positive. With dt 0.1s,
      // 50 max health and a 10s duration, that is ceil(0.5) = 1.
      int healthRepairedPerSecond = (int)Mathx.Ceiling((dt * Part.Rules.MaxHealth) / repairDuration);

      // Health can never pass what the delivered resources pay for.
      int healthAfterRepair = Mathx.Min(Part.Health + healthRepairedPerSecond, MaxRepairHealth);
      // If no resources have arrived yet, health is left unchanged and HealthChanged is not
      // raised.
      if (healthAfterRepair > Part.Health) {
        _doingRepair = true;
        Part.Health = healthAfterRepair;
        _doingRepair = false;
      }
    }


    public int GetRemainingResourcesNeeded(ID<ResourceRules> resourceType) {
      return _resourcedNeeded.GetCount(resourceType);
    }

    public int ReceiveResources(ID<ResourceRules> resourceType, int amount, bool playSound) {
      int amountNeeded = GetRemainingResourcesNeeded(resourceType);
      // Any amount beyond what is still needed is not taken. The caller keeps the excess, as shown
      // by the return value.
      amount = Mathx.Min(amount, amountNeeded);
      if (amount > 0) {
        _resourcedNeeded.AddCount(resourceType, -amount);
        if (playSound) {
          PlayOneShotMediaEffects(resourceType.GetResourceRules().StackReceiveMediaEffects);
        }
      }
      return amount;
    }

    public static PartRepairTracker GetRepairTracker(Part part) {
      if (part == null) {
        throw new ArgumentNullException(nameof(part));
      }

      // Returns null when the part is not damaged or was never tracked.
      s_trackers.TryGetValue(part, out var partRepairTracker);
      return partRepairTracker;// either a valid instance or null
    }

    public static PartRepairTracker GetOrCreateRepairTracker(Part part) {
      if (part == null) {
        throw new ArgumentNullException(nameof(part));
      }
      if (part.IsUnderConstruction) {
        throw new InvalidOperationException("Cannot create a PartRepairTracker for a part that is under construction.");
      }

      // A tracker is only created for a damaged part. It removes itself once DamageFraction
      // reaches zero.
      if (part.DamageFraction <= 0) {
        throw new InvalidOperationException("Cannot create a PartRepairTracker for a part that is not damaged.");
      }

      if (!s_trackers.TryGetValue(part, out var partRepairTracker)) {
        partRepairTracker = new PartRepairTracker(part.Rules);
        part.AddComponent(partRepairTracker);

        // Part.AddComponent(PartRepairTracker) calls OnAddedToPart; therefore,
        // we don't need to initialize _resourcedNeeded here
      }
      return partRepairTracker;
    }

    protected sealed override void OnAddedToPart(Part part) {
      // ConditionalWeakTable.Add throws on a duplicate key, so a part can hold only one tracker at
      // a time.
      s_trackers.Add(part, this);

      bool builtByPlayer = (part.Flags & PartFlags.BuiltByPlayer) != 0;
      // While a ship is being deserialized, Sim and Mode are not yet set, so they are taken from
      // the current serial operation.
      SimRoot sim = this.Sim ?? SerialState.CurrentOperation.GetCustomObject<SimRoot>();// When building a ship, the part's Scene is not ready yet.
      SimModeManager mode = sim.Mode ?? SerialState.CurrentOperation.GetCustomObject<SimModeManager>(); 
      foreach (var (resource, resourceCount) in part.Rules.Resources) {
        ResourceRules resourceRules = resource.GetResourceRules();
        // Only non-salvage damage is charged, so the resources needed are sized to the part's
        // current non-salvage damage.
        int repairCost = mode.GetRepairCost(resourceRules, resourceCount, part.NonSalvageDamageFraction, builtByPlayer);
        _resourcedNeeded.SetCount(resource, repairCost);
      }

      part.HealthChanged += OnPartHealthChanged;
    }

    protected sealed override void OnRemovedFromPart(Part part) {
      s_trackers.Remove(part);

      part.HealthChanged -= OnPartHealthChanged;
    }

    void OnPartHealthChanged(Part part, int oldHealth, int newHealth) {
      // Destruction or a full repair ends tracking, and the handler is detached through
      // OnRemovedFromPart.
      if (part.DamageFraction <= 0 || part.IsDestroyed) {
        // The part has been repaired - remove the tracker.
        // (This also catches parts that were salvaged or destroyed)
        part.RemoveComponent(this);
        return;
      }

      if (!_doingRepair) {
        // Part damage wasn't done by this component - e.g. destroying parts,
        // attacking parts, spawning the ship at full resources, ...
        // Adjust the amount of resources needed for full repair

        float oldDamageFractionNonSalvage = 1f - (float)(oldHealth + part.SalvageDamage) / part.Rules.MaxHealth;
        // SalvageDamage is counted as present health, so only non-salvage damage changes the
        // resource cost.
        float newDamageFractionNonSalvage = 1f - (float)(newHealth + part.SalvageDamage) / part.Rules.MaxHealth;

        var mode = Sim.Mode;
        bool builtByPlayer = (part.Flags & PartFlags.BuiltByPlayer) != 0;
        foreach (var (resource, resourceCount) in part.Rules.Resources) {
          ResourceRules resourceRules = resource.GetResourceRules();
          int oldCost = mode.GetRepairCost(resourceRules, resourceCount, oldDamageFractionNonSalvage, builtByPlayer);
          int newCost = mode.GetRepairCost(resourceRules, resourceCount, newDamageFractionNonSalvage, builtByPlayer);
          // Only the change in cost is applied, so resources already delivered stay credited.
          // Extra damage raises the need, and outside healing lowers it.
          _resourcedNeeded.AddCount(resource, newCost - oldCost);
        }
      }
    }


  }
}
