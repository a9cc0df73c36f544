/*
 * Keeps a ship's pending build work (part constructions, part deconstructions, door constructions,
 * door deconstructions and part repairs) in step with the physical ship. Each kind is held three
 * ways: a dictionary keyed by its target for lookups, a list in queue order for iteration and
 * saving, and per-cell indexes so a change in one region re-evaluates only nearby items. Public
 * Queue and Cancel methods go through private Add and TryRemove helpers, which keep every index,
 * the anticipated resource totals, CrewCapacityDelta and the events consistent. Physical part and
 * door add/remove handlers reconcile the queues, often deferring the work through
 * Sim.EnqueueDeterministic. FixedUpdate runs only while work or deconstruction nuggets remain; it
 * pushes resources into ready sinks and routes leftover nuggets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Construction;
using Garvetix.Ships.Repairs;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Construction;

/// <summary>
/// Each public change is done through one of the private Add or TryRemove pairs, and every pair
/// undoes exactly what its partner set up: index entries, resource deltas, crew capacity and event
/// subscriptions. New bookkeeping must be added to both halves.
/// </summary>
internal class ConstructionManager : PermanentShipComponent
{
    /// <summary>
    /// While true, OnPhysicalPartAdded and OnPhysicalPartRemoved skip their per-part
    /// RefreshPartRect. A caller can then create or destroy many parts and refresh the whole region
    /// once in EndBatchUpdate.
    /// </summary>
    bool _isDoingBatchUpdate;
    /// <summary>
    /// Last value of Ship.AllowAutoCrewExit seen by FixedUpdate. While it is false, RefreshReady
    /// forces every queued item to not ready. When the value flips, every item is refreshed.
    /// </summary>
    bool _allowCrewExit;

    public event Action<QueuedPartConstruction> PartConstructionQueued;
    public event Action<QueuedPartConstruction> PartConstructionUnqueued;

    public event Action<QueuedPartDeconstruction> PartDeconstructionQueued;
    public event Action<QueuedPartDeconstruction> PartDeconstructionUnqueued;

    public event Action<QueuedDoorConstruction> DoorConstructionQueued;
    public event Action<QueuedDoorConstruction> DoorConstructionUnqueued;

    public event Action<QueuedDoorDeconstruction> DoorDeconstructionQueued;
    public event Action<QueuedDoorDeconstruction> DoorDeconstructionUnqueued;

    public event Action<QueuedPartRepair> PartRepairQueued;
    public event Action<QueuedPartRepair> PartRepairUnqueued;

    /// <summary>
    /// Raised after the type-specific Queued or Unqueued event, once for each single add or remove
    /// of any of the five kinds.
    /// </summary>
    public event EventHandler<EventArgs> AnyConstructionChanged;

    /// <summary>
    /// These lists keep queue order. RefreshAll, GetAllConstructionSinks and WriteTo iterate them,
    /// so sinks and saved entries come out in the order items were queued.
    /// </summary>
    public IReadOnlyList<QueuedPartConstruction> QueuedPartConstructions => _orderedPartAdds;

    public IReadOnlyList<QueuedPartDeconstruction> QueuedPartDeconstructions => _orderedPartRemoves;

    public IReadOnlyList<QueuedDoorConstruction> QueuedDoorConstructions => _orderedDoorAdds;

    public IReadOnlyList<QueuedDoorDeconstruction> QueuedDoorDeconstructions => _orderedDoorRemoves;

    public IReadOnlyList<QueuedPartRepair> QueuedPartRepairs => _orderedPartRepairs;


    /// <summary>
    /// Counts the dictionaries, not the lists. Every add and remove updates both together, so
    /// either would give the same answer.
    /// </summary>
    public bool HasAnyQueued => _partAdds.Count > 0 || _partRemoves.Count > 0 || _doorAdds.Count > 0 || _doorRemoves.Count > 0 || _partRepairs.Count > 0;

    public bool HasAnyNonRepairsQueued => _partAdds.Count > 0 || _partRemoves.Count > 0 || _doorAdds.Count > 0 || _doorRemoves.Count > 0;


    /// <summary>
    /// Only part constructions, door constructions and repairs count here. FixedUpdate routes
    /// deconstruction nuggets to other sinks only while this is false.
    /// </summary>
    public bool HasAnyResourceUsageQueued => _partAdds.Count > 0 || _doorAdds.Count > 0 || _partRepairs.Count > 0;

    /// <summary>
    /// The set is filled when an item is queued already blocked, and is kept current afterwards by
    /// the ConstructionBlocked and ConstructionUnblocked handlers.
    /// </summary>
    public bool HasAnyBlocked => _blockedAdds.Count > 0;

    public IReadOnlyCollection<QueuedPartConstruction> BlockedPartConstructions => _blockedAdds;

    /// <summary>
    /// Recomputed by FixedUpdate on each tick where crew exit is allowed. It is true when at least
    /// one ready sink has more remaining capacity than the confirmed delivery already requested for
    /// it.
    /// </summary>
    public bool HasSinksNeedingResources { get; private set; }

    /// <summary>The net amount that the ship's <see cref="Ship.ModifiedCrewCapacity"/> would change by if all
    /// currently queued constructions/deconstructions were confirmed.</summary>
    public int CrewCapacityDelta { get; private set; }


    /// <summary>
    /// Filled by RegisterDeconstructionNugget and by ReadFrom. FixedUpdate drains it once no
    /// resource-using work is queued, and CancelAll empties it.
    /// </summary>
    public IReadOnlyList<Nugget> DeconstructionNuggets => _deconstructionNuggets;


    public bool HasHighPriorityParts
    {
        get
        {
            // Reuses the cached answer when present; otherwise it scans all physical parts. The
            // result is true if some part whose rules set IsLowPriorityDeconstruction is neither
            // under construction nor queued for deconstruction, counting constructions queued on
            // top of it. The cache is cleared by part deconstruction add/remove and by the
            // physical part add/remove handlers.
            var hasHighPriorityParts = _cachedHasHighPriorityParts ?? Ship.Parts.Any(p => p.Rules.IsLowPriorityDeconstruction && !p.IsUnderConstruction && !p.Ship.ConstructionManager.IsDeconstructionQueued(p, includeUnderlying: true));
            _cachedHasHighPriorityParts = hasHighPriorityParts;
            return hasHighPriorityParts;
        }
    }


    /// <summary>
    /// Dictionary.Add is used on this map, so queuing the same PartInfo a second time without
    /// removing it first throws before any other index is touched.
    /// </summary>
    readonly Dictionary<PartInfo, QueuedPartConstruction> _partAdds = new();
    readonly List<QueuedPartConstruction> _orderedPartAdds = new();
    /// <summary>
    /// Maps every cell of a construction's Rect to all constructions covering it. One cell can hold
    /// several entries, such as an underlying construction and the part above it. A cell whose list
    /// becomes empty is removed, so ContainsKey means at least one entry.
    /// </summary>
    readonly Dictionary<IntVector2, List<QueuedPartConstruction>> _partAddsByCell = new();

    /// <summary>
    /// Keyed by the (category, cell) pairs from each construction's GetProhibitedCategoryCells.
    /// When a physical part whose ProhibitedBy contains that category changes in or next to that
    /// cell, RefreshPartRect uses this map to find and re-check the construction.
    /// </summary>
    readonly Dictionary<(ID<ProhibitCategory> category, IntVector2 cell), List<QueuedPartConstruction>> _partAddsByProhibited = new();
    readonly HashSet<QueuedPartConstruction> _blockedAdds = new();

    readonly Dictionary<Part, QueuedPartDeconstruction> _partRemoves = new();
    readonly List<QueuedPartDeconstruction> _orderedPartRemoves = new();
    readonly Dictionary<IntVector2, List<QueuedPartDeconstruction>> _partRemovesByCell = new();

    readonly Dictionary<DoorInfo, QueuedDoorConstruction> _doorAdds = new();
    readonly List<QueuedDoorConstruction> _orderedDoorAdds = new();
    readonly Dictionary<IntVector2, List<QueuedDoorConstruction>> _doorAddsByCell = new();
    readonly Dictionary<DoorLocation, QueuedDoorConstruction> _doorAddsByLoc = new();

    readonly Dictionary<DoorInfo, QueuedDoorDeconstruction> _doorRemoves = new();
    readonly List<QueuedDoorDeconstruction> _orderedDoorRemoves = new();
    readonly Dictionary<IntVector2, List<QueuedDoorDeconstruction>> _doorRemovesByCell = new();

    readonly Dictionary<Part, QueuedPartRepair> _partRepairs = new();
    readonly List<QueuedPartRepair> _orderedPartRepairs = new();
    /// <summary>
    /// Holds the running sum of every queued item's AnticipatedResourceDeltas: each item's values
    /// are added when it is queued and subtracted when it leaves. The comparer fixes the iteration
    /// order used by CancelAll and GetTotalAnticipatedCost. Negative entries are resources still to
    /// be consumed.
    /// </summary>
    readonly SortedDictionary<ID<ResourceRules>, int> _anticipatedResourceDeltas = new(ResourceIDComparer.Instance);
    readonly List<Nugget> _deconstructionNuggets = new();

    /// <summary>
    /// Fixed updating starts disabled, and RefreshFixedUpdatingEnabled turns it on once work or
    /// nuggets exist. The four subscriptions let the queues follow parts and doors appearing or
    /// vanishing on the ship.
    /// </summary>
    public ConstructionManager(Ship ship) : base(ship)
    {
        FixedUpdateBucket = -16;
        FixedUpdatingEnabled = false;

        ship.Parts.PartAdded +=   OnPhysicalPartAdded;
        ship.Parts.PartRemoved += OnPhysicalPartRemoved;
        ship.Doors.DoorAdded +=   OnPhysicalDoorAdded;
        ship.Doors.DoorRemoved += OnPhysicalDoorRemoved;
    }

    public bool IsConstructionQueued(PartInfo part) => _partAdds.ContainsKey(part);

    /// <summary>
    /// True when any construction, underlying or not, covers the cell.
    /// </summary>
    public bool IsConstructionQueued(IntVector2 cell) => _partAddsByCell.ContainsKey(cell);

    public bool IsConstructionQueued(DoorInfo door) => _doorAdds.ContainsKey(door);

    public bool IsConstructionQueued(DoorLocation doorLoc) => _doorAddsByLoc.ContainsKey(doorLoc);

    /// <summary>
    /// Besides a direct entry, with includeUnderlying it also reports true when a non-underlying
    /// construction queued on the part's Location cell has this part as its underlying part. Only
    /// that one cell is checked, not the part's whole Rect.
    /// </summary>
    public bool IsDeconstructionQueued(Part part, bool includeUnderlying)
    {
        if (_partRemoves.ContainsKey(part)) return true;
        if (includeUnderlying && _partAddsByCell.TryGetValue(part.Location, out var partConstructsInThisCell))
        {
            for (int i = 0; i < partConstructsInThisCell.Count; i++)
            {
                var constructionOnTopOfThisPart = partConstructsInThisCell[i];
                if (!constructionOnTopOfThisPart.IsUnderlying && part.IsUnderlyingOf(constructionOnTopOfThisPart.Part, true))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when any queued part deconstruction covers the cell.
    /// </summary>
    public bool IsDeconstructionQueued(IntVector2 cell) => _partRemovesByCell.ContainsKey(cell);

    public bool IsDeconstructionQueued(Door door) => _doorRemoves.ContainsKey(door);

    /// <summary>
    /// False both when no deconstruction is queued and when one is queued with a ready state other
    /// than Full.
    /// </summary>
    public bool AllowFullDeconstruction(Part part) => _partRemoves.TryGetValue(part, out var item) && item.IsReady == QueuedPartDeconstruction.ReadyState.Full;

    public bool IsRepairQueued(Part part) => _partRepairs.ContainsKey(part);


    public QueuedPartConstruction GetQueuedConstruction(PartInfo part) => _partAdds.GetValueOrDefault(part);
    /// <summary>
    /// Returns the first matching entry in the cell's list, which is in the order the items were
    /// queued. With includeUnderlying false, underlying entries are skipped. Returns null when
    /// nothing matches.
    /// </summary>
    public QueuedPartConstruction GetQueuedConstruction(IntVector2 cell, bool includeUnderlying)
    {
        if (_partAddsByCell.TryGetValue(cell, out var items))
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (includeUnderlying || !item.IsUnderlying)
                    return item;
            }
        }
        return null;
    }

    public QueuedPartDeconstruction GetQueuedDeconstruction(Part part) => _partRemoves.GetValueOrDefault(part);

    public QueuedDoorConstruction GetQueuedConstruction(DoorInfo door) => _doorAdds.GetValueOrDefault(door);
    public QueuedPartRepair GetQueuedRepair(Part part) => _partRepairs.GetValueOrDefault(part);

    public QueuedDoorConstruction GetQueuedConstruction(DoorLocation doorLoc) => _doorAddsByLoc.GetValueOrDefault(doorLoc);

    public QueuedDoorDeconstruction GetQueuedDeconstruction(DoorInfo door) => _doorRemoves.GetValueOrDefault(door);

    public void QueueConstructPart(PartInfo part, bool isRepair, bool allowPartialConstruction)
    {
        // Queuing a build on something already marked for deconstruction only cancels that
        // deconstruction. If the physical part is finished, the method stops there. If it is still
        // under construction, it falls through and queues the construction as usual.
        if (TryRemovePartDeconstruct(part))
        {
            // The thing we're trying to construct is physical already; if it's still damaged by salvage,
            // queue a repair for it instead.
            var existing = Ship.Parts.GetExactPart(part, PartRectType.Normal);
            if (!existing.IsUnderConstruction)
            {
                // A repair is queued only when salvage damage accounts for all the missing health.
                // Example: MaxHealth 10, Health 6, SalvageDamage 4 gives missing 4, and 4 >= 4
                // queues a repair. SalvageDamage 3 would not.
                var missingHealth = existing.Rules.MaxHealth - existing.Health;
                if (missingHealth > 0 && existing.SalvageDamage >= missingHealth && !IsRepairQueued(existing))
                    QueueRepairPart(existing, allowPartialConstruction);
                return;
            }
        }
        // The main entry is never underlying. AddPartConstruct throws if this PartInfo is already
        // queued.
        var qpc = new QueuedPartConstruction(Ship, part, false, isRepair, allowPartialConstruction);
        AddPartConstruct(qpc);
        // Underlying constructions are added only when the part is not physical yet. For each
        // underlying piece, TryRemovePartDeconstruct runs only if a physical piece exists. The
        // piece is queued unless it existed, had a deconstruction to cancel, and is not under
        // construction. An existing piece with no queued deconstruction is still queued.
        if (Ship.Parts.GetExactPart(part, PartRectType.Normal) is null)
        {
            foreach (var underlyingPart in part.GetUnderlyingConstructions())
            {
                var existing = Ship.Parts.GetExactPart(underlyingPart, PartRectType.Normal);
                if (existing is null || !TryRemovePartDeconstruct(existing) || existing.IsUnderConstruction)
                    AddPartConstruct(new QueuedPartConstruction(Ship, underlyingPart, isUnderlying: true, isRepair, allowPartialConstruction));
            }
        }
    }

    public void QueueDeconstructPart(PartInfo part)
    {
        // Underlying pieces are handled first. Any queued underlying construction is cancelled,
        // and any physical underlying part gets a deconstruction. AddPartDeconstruct throws if
        // that physical part already has one queued.
        foreach (var underlyingPart in part.GetUnderlyingConstructions())
        {
            TryRemovePartConstruct(underlyingPart);
            var existing = Ship.Parts.GetExactPart(underlyingPart, PartRectType.Normal);
            if (existing != null)
                AddPartDeconstruct(new QueuedPartDeconstruction(existing));
        }
        // If a construction was queued, cancelling it is the whole effect unless a physical copy
        // is still under construction. In that case the physical copy is deconstructed as well.
        if (TryRemovePartConstruct(part))
        {
            // If the part exists already but is still under construction, keep going.
            var physicalPart = Ship.Parts.GetExactPart(part, PartRectType.Normal);
            if (physicalPart is null || !physicalPart.IsUnderConstruction)
                return;
        }
        // Reaching this point with no physical part means the part was neither built nor queued,
        // which throws.
        var p = Ship.Parts.GetExactPart(part, PartRectType.Normal);
        if (p is null)
            throw new InvalidOperationException("Attempted to queue a deconstruction for a non-existing part not queued for construction.");

        // Any queued repair on this part is dropped before its deconstruction is queued, so the
        // two are never held together.
        TryRemovePartRepair(p);

        var qpd = new QueuedPartDeconstruction(p);
        AddPartDeconstruct(qpd);
    }

    public void QueueConstructDoor(DoorInfo door, bool isRepair, bool allowPartialConstruction)
    {
        // Only a pending door deconstruction is cancelled; no underlying pieces or repair
        // follow-up are involved for doors.
        if (TryRemoveDoorDeconstruct(door))
            return;

        var qdc = new QueuedDoorConstruction(Ship, door, isRepair, allowPartialConstruction);
        AddDoorConstruct(qdc);
    }

    public void QueueDeconstructDoor(DoorInfo door)
    {
        if (TryRemoveDoorConstruct(door))
        {
            // If the door exists already but is still under construction, keep going.
            var physicalPart = Ship.Doors.GetExactDoor(door);
            // The is not true pattern covers both null and false, so only a door still under
            // construction goes on to be deconstructed.
            if (physicalPart?.IsUnderConstruction is not true) // Null or not under construction.
                return;
        }

        var d = Ship.Doors.GetExactDoor(door);
        if (d is null)
            throw new InvalidOperationException("Attempted to queue a deconstruction for a non-existing door not queued for construction.");

        var qdd = new QueuedDoorDeconstruction(Ship, d);
        AddDoorDeconstruct(qdd);
    }

    /// <summary>
    /// AddPartRepair uses Dictionary.Add, so a second repair for the same part throws.
    /// QueueConstructPart checks IsRepairQueued before calling this.
    /// </summary>
    public void QueueRepairPart(Part part, bool allowPartialRepair)
    {
        if (part is null)
            throw new ArgumentNullException(nameof(part));

        var qpr = new QueuedPartRepair(part, allowPartialRepair);
        AddPartRepair(qpr);
    }

    /// <remarks>This is used for cancelling damaged parts you've marked for repair. If you want to stop
    /// construction, use <see cref="ConstructionManager.QueueDeconstructPart(PartInfo)"/> instead.</remarks> 
    public void CancelRepairPart(Part part)
    {
        if (!TryRemovePartRepair(part))
            throw new InvalidOperationException("No queued part repair to cancel.");
    }
    
    /// <summary>
    /// Refunds run first, because every removal below subtracts that item's deltas from
    /// _anticipatedResourceDeltas. Each list is iterated through a copy, since the TryRemove calls
    /// shrink the original lists.
    /// </summary>
    public void CancelAll(bool cancelPrePurchased = false, bool revertBlueprints = false)
    {
        // Refund any pending resources prepurchased.
        if (cancelPrePurchased)
        {
            foreach (var (resType, negDelta) in _anticipatedResourceDeltas)
            {
                if (negDelta < 0)
                {
                    // A negative entry is still-needed resource. Example: a delta of -8 asks
                    // Ship.Resources to cancel 8 refundable units, and the refund's TotalValue is
                    // added to the owning player's money.
                    var refund = Ship.Resources.CancelRefundableResources(resType, -negDelta);
                    Game.GetPlayerState(Ship.Metadata.PlayerIndex, true).AddMoney(refund.TotalValue);
                }
            }
        }

        // Any pending repair constructions that are canceled and not physical
        // get turned back into destroyed parts.
        foreach (var addJob in new List<QueuedPartConstruction>(_orderedPartAdds))
        {
            // Underlying entries are removed like any other, but only non-underlying repairs that
            // never became physical leave a destroyed-part marker. An existing marker on that Rect
            // is not duplicated.
            TryRemovePartConstruct(addJob.Part);
            if (addJob.IsRepair && !addJob.IsUnderlying)
            {
                if (Ship.Parts.GetExactPart(addJob.Part, PartRectType.Normal) is null)
                {
                    if (!Ship.DestroyedParts.HasPartAt(addJob.Part.Rect, PartRectType.Normal))
                        Ship.DestroyedParts.CreateDestroyedPart(addJob.Part.Rules, addJob.Part.Location, addJob.Part.Rotation);
                }
            }
        }
        foreach (var removeJob in new List<QueuedPartDeconstruction>(_orderedPartRemoves))
        {
            TryRemovePartDeconstruct(removeJob.Part);
        }
        foreach (var addJob in new List<QueuedDoorConstruction>(_orderedDoorAdds))
        {
            TryRemoveDoorConstruct(addJob.Door);

            // If this was a repair and the door isn't physical, turn it back into a destroyed door.
            if (addJob.IsRepair && Ship.Doors.GetExactDoor(addJob.Door) is null)
                Ship.DestroyedDoors.CreateDestroyedDoor(addJob.Door.Rules, addJob.Door.Location);
        }
        foreach (var removeJob in new List<QueuedDoorDeconstruction>(_orderedDoorRemoves))
        {
            TryRemoveDoorDeconstruct(removeJob.Door);
        }

        foreach (var repair in new List<QueuedPartRepair>(_orderedPartRepairs))
        {
            TryRemovePartRepair(repair.Part);
        }

        // Nuggets are dropped without refund, so FixedUpdate no longer routes them.
        _deconstructionNuggets.Clear();
        
        // Revert blueprints to real part state.
        if (revertBlueprints)
        {
            // The pooled ShipUpdateInfo is disposed by using. The build-history update is
            // registered before ApplyBlueprints runs, and afterwards the ship is marked unsaved
            // and its blueprint validity rechecked.
            using var sui = ShipUpdateInfo.Alloc(Ship);
            sui.MatchBlueprintsToPhysical(true);
            Ship.BuildHistory.RegisterUpdate(sui);
            sui.ApplyBlueprints(null, null, false);
            Ship.Metadata.HasUnsavedChanges = true;
            Ship.UpdateBlueprintValidity();
        }
    }

    /// <summary>
    /// Lets a nested caller such as SpawnTempConstructionTiles join an outer batch. Only a caller
    /// that received true should call EndBatchUpdate; otherwise it would end the outer batch early.
    /// </summary>
    public bool TryBeginBatchUpdate()
    {
        if (_isDoingBatchUpdate)
            return false;
        BeginBatchUpdate();
        return true;
    }

    public void BeginBatchUpdate()
    {
        if (_isDoingBatchUpdate)
            throw new InvalidOperationException("Already doing batch update.");
        _isDoingBatchUpdate = true;
    }

    /// <summary>
    /// The flag is cleared before refreshing. The region and the given prohibited data are
    /// re-checked once. With isUnderlying, underlying deconstructions connected to the region are
    /// also re-evaluated through RefreshUnderlyingPartRemoves.
    /// </summary>
    public void EndBatchUpdate(IntRect region, IEnumerable<(ID<ProhibitCategory>, IntVector2)> prohibitedCells, IEnumerable<ID<ProhibitCategory>> prohibitedBy, bool isUnderlying = false)
    {
        if (!_isDoingBatchUpdate)
            throw new InvalidOperationException("Not doing a batch update.");
        _isDoingBatchUpdate = false;
        
        RefreshPartRect(region, prohibitedCells, prohibitedBy);
        if (isUnderlying)
            RefreshUnderlyingPartRemoves(region);
    }

    /// <summary>
    /// Each cell of the part's PhysicalRect gets a temporary per-tile part, created under
    /// construction. A physical part already on the cell first has BreaksWhenHit cleared and then
    /// takes salvage damage equal to its full health. A temp part matching a queued construction
    /// has that construction refreshed; any other temp part is queued for deconstruction.
    /// </summary>
    public void SpawnTempConstructionTiles(PartInfo part)
    {
        bool startedNewBatchUpdate = TryBeginBatchUpdate();
        var tempPartRules = Ship.Rules.PartsByID[part.Rules.TempConstructionPartPerTile];
        foreach (var p in part.PhysicalRect)
        {
            var existing = Ship.Parts[p, PartRectType.Normal];
            if (existing is not null)
            {
                // Undo changes to whatever part that was already here.
                // Stop it from blowing up.
                existing.Flags &= ~PartFlags.BreaksWhenHit;

                // Absolutely make sure it's destroyed,
                // even if it has health higher than 1.
                existing.OnHit(existing.Health, DamageType.Salvage);
            }

            var temp = Ship.Parts.CreatePart(tempPartRules, p, rotation: 0, flipX: false, isUnderlying: false, Ship.IsHumanPlayerShip, fromBlueprints: true, isUnderConstruction: true);
            // The lookup goes through _partAdds, the same map that QueueDeconstructPart checks, so
            // a temp part already queued for construction is only refreshed and not also queued
            // for removal.
            if (_partAdds.TryGetValue(temp, out var existingQc))
                RefreshReady(existingQc);
            else
                QueueDeconstructPart(temp);
        }
        // Runs only when this call opened the batch. The refresh then uses the temp rules'
        // prohibited cells and underlying flag together with the target part's ProhibitedBy.
        if (startedNewBatchUpdate)
            EndBatchUpdate(part.Rect, tempPartRules.GetProhibitedCategoryCells(part.Location, part.Rotation), part.Rules.ProhibitedBy, tempPartRules.IsUnderlying);
    }

    public bool TrySpawnTempConstructionTiles(PartInfo part)
    {
        // Parts whose rules name no temp per-tile part cannot use this path.
        if (part.Rules.TempConstructionPartPerTile == default)
            return false;
        // Every occupied cell must hold a part with Health at most 1 that is already queued for
        // deconstruction, directly or through a construction on top. Example: a cell at health 1
        // and queued passes; health 2 makes the whole call return false, and nothing is spawned.
        foreach (var p in part.PhysicalRect)
        {
            var existing = Ship.Parts[p, PartRectType.Normal];
            if (existing is not null)
            {
                if (existing.Health > 1) return false;
                if (!IsDeconstructionQueued(existing, includeUnderlying: true)) return false;
            }
        }
        SpawnTempConstructionTiles(part);
        return true;
    }

    /// <summary>
    /// Tries the constructions covering the cell in queue order and stops at the first one that
    /// spawns.
    /// </summary>
    public bool TrySpawnTempConstructionTiles(IntVector2 cell)
    {
        if (_partAddsByCell.TryGetValue(cell, out var items))
        {
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (TrySpawnTempConstructionTiles(item.Part))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it. Only ready part constructions, door
    /// constructions and repairs are included, in that order; deconstructions contribute nothing.
    /// </summary>
    public void GetAllConstructionSinks(List<IResourceSink> sinks)
    {
        for (int i = 0; i < _orderedPartAdds.Count; i++)
        {
            var qpc = _orderedPartAdds[i];
            if (qpc.IsReady)
            {
                for (int j = 0; j < qpc.ResourceSinks.Count; j++)
                {
                    sinks.Add(qpc.ResourceSinks[j]);
                }
            }
        }
        for (int i = 0; i < _orderedDoorAdds.Count; i++)
        {
            var qdc = _orderedDoorAdds[i];
            if (qdc.IsReady)
            {
                for (int j = 0; j < qdc.ResourceSinks.Count; j++)
                {
                    sinks.Add(qdc.ResourceSinks[j]);
                }
            }
        }
        for (int i = 0; i < _orderedPartRepairs.Count; i++)
        {
            var qpr = _orderedPartRepairs[i];
            if (qpr.IsReady)
            {
                for (int j = 0; j < qpr.ResourceSinks.Count; j++)
                {
                    sinks.Add(qpr.ResourceSinks[j]);
                }
            }
        }
    }

    /// <summary>
    /// Unlike the overload above, this ignores IsReady. It keeps any sink for the resource that
    /// reports CanReceive, including sinks of deconstruction-free items that are not yet ready.
    /// </summary>
    public void GetAllConstructionSinks(ID<ResourceRules> resourceType, List<IResourceSink> sinks)
    {
        for (int i = 0; i < _orderedPartAdds.Count; i++)
        {
            var qpc = _orderedPartAdds[i];
            var sink = qpc.GetConstructionSink(resourceType);
            if (sink.CanReceive)
                sinks.Add(sink);
        }
        for (int i = 0; i < _orderedDoorAdds.Count; i++)
        {
            var qdc = _orderedDoorAdds[i];
            var sink = qdc.GetConstructionSink(resourceType);
            if (sink.CanReceive)
                sinks.Add(sink);
        }
        for (int i = 0; i < _orderedPartRepairs.Count; i++)
        {
            var qpr = _orderedPartRepairs[i];
            var sink = qpr.GetRepairSink(resourceType);
            if (sink.CanReceive)
                sinks.Add(sink);
        }
    }

    public int GetAnticipatedResourceDelta(ID<ResourceRules> resourceType) => _anticipatedResourceDeltas.GetCount(resourceType);

    /// <summary>
    /// Values added here are not tied to any queued item, so no removal reverses them and CancelAll
    /// does not clear them.
    /// </summary>
    public void AddAnticipatedResourceDelta(ID<ResourceRules> resourceType, int delta)
    {
        _anticipatedResourceDeltas.AddCount(resourceType, delta);
    }

    /// <summary>
    /// Duplicates are not checked. Registering turns fixed updating on so FixedUpdate can route the
    /// nugget later.
    /// </summary>
    public void RegisterDeconstructionNugget(Nugget n)
    {
        if (n is null)
            throw new ArgumentNullException(nameof(n));
        _deconstructionNuggets.Add(n);
        RefreshFixedUpdatingEnabled();
    }

    public bool IsDeconstructionNugget(Nugget n)
    {
        if (n is null)
            throw new ArgumentNullException(nameof(n));
        return _deconstructionNuggets.Contains(n);
    }

    /// <summary>
    /// Adds to whatever the cost already holds, with signs flipped. Example: a queued build storing
    /// -5 of a resource adds +5 to the cost; a deconstruction storing +3 adds -3.
    /// </summary>
    public void GetTotalAnticipatedCost(ShipCost cost)
    {
        if (cost is null)
            throw new ArgumentNullException(nameof(cost));
        foreach (var (resourceType, quantity) in _anticipatedResourceDeltas)
            cost.Resources.Add(resourceType, -quantity);
    }

    /// <summary>
    /// Parts flagged IsLowPriorityDeconstruction win over unflagged ones, and within the same group
    /// the smallest by CompareTo wins. Trace: unflagged A is first, flagged B replaces it, and a
    /// later unflagged C never replaces B. Returns null when nothing is queued.
    /// </summary>
    public PartInfo? GetFirstPartToBuild()
    {
        PartInfo? found = null;
        for (int i = 0; i < _orderedPartAdds.Count; i++)
        {
            var part = _orderedPartAdds[i].Part;
            if (found is null)
            {
                found = part;
                continue;
            }
            var foundValue = found.Value;
            if (foundValue.Rules.IsLowPriorityDeconstruction)
            {
                if (part.Rules.IsLowPriorityDeconstruction)
                {
                    if (part.CompareTo(foundValue) < 0)
                        found = part;
                }
            }
            else
            {
                if (part.Rules.IsLowPriorityDeconstruction || part.CompareTo(foundValue) < 0)
                    found = part;
            }
        }
        return found;
    }

    /// <summary>
    /// Null means stale; HasHighPriorityParts recomputes it on the next read.
    /// </summary>
    bool? _cachedHasHighPriorityParts;

    void RefreshFixedUpdatingEnabled()
    {
        // Called after every change, so FixedUpdate runs only while work or nuggets exist.
        FixedUpdatingEnabled = HasAnyQueued || _deconstructionNuggets.Count > 0;
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate PartInfo before any other index changes. The per-cell
    /// and prohibited-cell lists are built from the same Rect and GetProhibitedCategoryCells that
    /// TryUntrackPartConstruct later walks.
    /// </summary>
    void AddPartConstruct(QueuedPartConstruction qpc)
    {
        _partAdds.Add(qpc.Part, qpc);
        _orderedPartAdds.Add(qpc);
        foreach (var cell in qpc.Part.Rect)
        {
            if (!_partAddsByCell.TryGetValue(cell, out var items))
                _partAddsByCell.Add(cell, items = new());
            items.Add(qpc);
        }
        foreach (var prohibit in qpc.Part.Rules.GetProhibitedCategoryCells(qpc.Part.Location, qpc.Part.Rotation))
        {
            if (!_partAddsByProhibited.TryGetValue(prohibit, out var items))
                _partAddsByProhibited.Add(prohibit, items = new());
            items.Add(qpc);
        }

        CrewCapacityDelta += qpc.Part.Rules.CrewCapacity;
        AddAnticipatedResourceDeltas(qpc.AnticipatedResourceDeltas);

        RefreshReady(qpc);
        // doorsOnly limits the refresh to door items in and around the Rect. Queuing a
        // construction changes no physical parts, so part items elsewhere need no re-check.
        RefreshPartRect(qpc.Part.Rect, doorsOnly: true);

        if (Ship.Parts.Count <= 1)
        {
            // If this is the first part added to!
            // Any constructs were probably already loaded up, with priority not being accurate since there wasn't
            // any core.
            if (qpc.Part.Rules.IsLowPriorityDeconstruction)
            {
                for (int i = 0; i < _orderedPartAdds.Count; i++)
                {
                    var addJob = _orderedPartAdds[i];
                    // Only constructions that are currently ready are re-checked; entries that are
                    // not ready are left as they are.
                    if (addJob != qpc && addJob.IsReady)
                        RefreshReady(addJob);
                }
            }
        }

        RefreshFixedUpdatingEnabled();

        // Records the state at queue time. Later changes arrive through the two event
        // subscriptions below, which TryUntrackPartConstruct removes again.
        if (qpc.IsBlocked)
        {
            _blockedAdds.Add(qpc);
        }
        qpc.ConstructionBlocked += OnPartConstructionBlocked;
        qpc.ConstructionUnblocked += OnPartConstructionUnblocked;

        PartConstructionQueued?.Invoke(qpc);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Untracks immediately, so lookups and HasAnyQueued stop seeing the item. OnRemoved, the
    /// refresh, the deltas, CrewCapacityDelta and the events are deferred to Sim's deterministic
    /// queue for this ship; until then the totals still include the item.
    /// </summary>
    bool TryRemovePartConstructDeterministic(PartInfo part)
    {
        if (!TryUntrackPartConstruct(part, out var qpc))
            return false;
        Sim.EnqueueDeterministic(Ship.UniqueID, () => { HandleRemovedPartConstruct(qpc); });
        return true;
    }

    bool TryRemovePartConstruct(PartInfo part)
    {
        if (!TryUntrackPartConstruct(part, out var qpc))
            return false;
        HandleRemovedPartConstruct(qpc);
        return true;
    }

    /// <summary>
    /// Walks qpc.Part's Rect and prohibited cells and indexes those maps directly. It relies on
    /// these being the same ones used in AddPartConstruct; a missing key would throw
    /// KeyNotFoundException.
    /// </summary>
    bool TryUntrackPartConstruct(PartInfo part, [NotNullWhen(true)] out QueuedPartConstruction? qpc)
    {
        if (!_partAdds.Remove(part, out qpc))
            return false;
        bool removedFromOrdered = _orderedPartAdds.Remove(qpc);
        foreach (var cell in qpc.Part.Rect)
        {
            var items = _partAddsByCell[cell];
            removedFromOrdered = items.Remove(qpc);
            if (items.Count is 0)
                _partAddsByCell.Remove(cell);
        }
        foreach (var p in qpc.Part.Rules.GetProhibitedCategoryCells(qpc.Part.Location, qpc.Part.Rotation))
        {
            var items = _partAddsByProhibited[p];
            removedFromOrdered = items.Remove(qpc);
            if (items.Count is 0)
                _partAddsByProhibited.Remove(p);
        }
        if (qpc.IsBlocked)
        {
            _blockedAdds.Remove(qpc);
        }
        qpc.ConstructionBlocked -= OnPartConstructionBlocked;
        qpc.ConstructionUnblocked -= OnPartConstructionUnblocked;
        return true;
    }

    /// <summary>
    /// Reverses the bookkeeping of AddPartConstruct. When the ship has at most one part and the
    /// item was ready, every item is refreshed, mirroring the first-part case in AddPartConstruct.
    /// </summary>
    void HandleRemovedPartConstruct(QueuedPartConstruction qpc)
    {
        ((IQueuedConstructionMembers)qpc).OnRemoved();
        RefreshPartRect(qpc.Part.Rect, doorsOnly: true);
        RefreshFixedUpdatingEnabled();
        if (Ship.Parts.Count <= 1 && qpc.IsReady)
            RefreshAll();
        SubtractAnticipatedResourceDeltas(qpc.AnticipatedResourceDeltas);
        CrewCapacityDelta -= qpc.Part.Rules.CrewCapacity;

        PartConstructionUnqueued?.Invoke(qpc);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Crew capacity is subtracted because the part is set to go; TryRemovePartDeconstruct adds it
    /// back. Components implementing IDeconstructionNotify are told in both directions, so their
    /// calls pair up.
    /// </summary>
    void AddPartDeconstruct(QueuedPartDeconstruction qpd)
    {
        _cachedHasHighPriorityParts = null;
        _partRemoves.Add(qpd.Part, qpd);
        _orderedPartRemoves.Add(qpd);
        foreach (var cell in qpd.Part.Rect)
        {
            if (!_partRemovesByCell.TryGetValue(cell, out var items))
                _partRemovesByCell.Add(cell, items = new());
            items.Add(qpd);
        }
        
        CrewCapacityDelta -= qpd.Part.Rules.CrewCapacity;
        AddAnticipatedResourceDeltas(qpd.AnticipatedResourceDeltas);
        
        RefreshReady(qpd);
        RefreshPartRect(qpd.Part.Rect, doorsOnly: true);
        RefreshFixedUpdatingEnabled();
        foreach (var comp in qpd.Part.Components)
            if (comp is IDeconstructionNotify n)
                n.OnDeconstructing();

        PartDeconstructionQueued?.Invoke(qpd);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirror of AddPartDeconstruct: index cleanup, OnRemoved, door refresh, delta subtraction,
    /// crew capacity restored, components notified, then events. Returns false with no side effects
    /// if the part was not queued.
    /// </summary>
    bool TryRemovePartDeconstruct(Part part)
    {
        if (_partRemoves.Remove(part, out var qpd))
        {
            bool removedFromOrdered = _orderedPartRemoves.Remove(qpd);
            _cachedHasHighPriorityParts = null;
            foreach (var cell in qpd.Part.Rect)
            {
                var items = _partRemovesByCell[cell];
                removedFromOrdered = items.Remove(qpd);
                if (items.Count is 0)
                    _partRemovesByCell.Remove(cell);
            }

            ((IQueuedConstructionMembers)qpd).OnRemoved();
            RefreshPartRect(qpd.Part.Rect, doorsOnly: true);
            RefreshFixedUpdatingEnabled();
            SubtractAnticipatedResourceDeltas(qpd.AnticipatedResourceDeltas);
            CrewCapacityDelta += qpd.Part.Rules.CrewCapacity;
            foreach (var comp in qpd.Part.Components)
                if (comp is IDeconstructionNotify n)
                    n.OnNotDeconstructing();

            PartDeconstructionUnqueued?.Invoke(qpd);
            AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Resolves the exact physical part first; returns false when there is none.
    /// </summary>
    bool TryRemovePartDeconstruct(PartInfo pi)
    {
        var part = Ship.Parts.GetExactPart(pi, PartRectType.Normal);
        return part is not null && TryRemovePartDeconstruct(part);
    }

    /// <summary>
    /// The door is indexed under both cells it sits between, so a part change on either side
    /// refreshes it. It is also indexed by location, where Dictionary.Add allows only one queued
    /// door construction per location. Doors do not change CrewCapacityDelta.
    /// </summary>
    void AddDoorConstruct(QueuedDoorConstruction qdc)
    {
        void _AddToCell(IntVector2 cell)
        {
            if (!_doorAddsByCell.TryGetValue(cell, out var items))
                _doorAddsByCell.Add(cell, items = new());
            items.Add(qdc);
        }

        _doorAdds.Add(qdc.Door, qdc);
        _orderedDoorAdds.Add(qdc);
        _AddToCell(qdc.Door.Location.Cell);
        _AddToCell(qdc.Door.Location.OppositeCell);
        _doorAddsByLoc.Add(qdc.Door.Location, qdc);
        
        AddAnticipatedResourceDeltas(qdc.AnticipatedResourceDeltas);
        
        RefreshReady(qdc);
        RefreshFixedUpdatingEnabled();

        DoorConstructionQueued?.Invoke(qdc);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Undoes AddDoorConstruct using the location of the passed door for the cell and location
    /// indexes.
    /// </summary>
    bool TryRemoveDoorConstruct(DoorInfo door)
    {
        if (_doorAdds.Remove(door, out var qdc))
        {
            bool removedFromOrdered = _orderedDoorAdds.Remove(qdc);
            void _RemoveFromCell(IntVector2 cell)
            {
                var items = _doorAddsByCell[cell];
                removedFromOrdered = items.Remove(qdc);
                if (items.Count is 0)
                    _doorAddsByCell.Remove(cell);
            }
            _RemoveFromCell(door.Location.Cell);
            _RemoveFromCell(door.Location.OppositeCell);
            _doorAddsByLoc.Remove(door.Location);
            
            ((IQueuedConstructionMembers)qdc).OnRemoved();
            RefreshFixedUpdatingEnabled();
            SubtractAnticipatedResourceDeltas(qdc.AnticipatedResourceDeltas);

            DoorConstructionUnqueued?.Invoke(qdc);
            AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike door constructions, door deconstructions have no by-location index.
    /// </summary>
    void AddDoorDeconstruct(QueuedDoorDeconstruction qdd)
    {
        void _AddToCell(IntVector2 cell)
        {
            if (!_doorRemovesByCell.TryGetValue(cell, out var items))
                _doorRemovesByCell.Add(cell, items = new());
            items.Add(qdd);
        }

        _doorRemoves.Add(qdd.Door, qdd);
        _orderedDoorRemoves.Add(qdd);
        _AddToCell(qdd.Door.Location.Cell);
        _AddToCell(qdd.Door.Location.OppositeCell);
        
        AddAnticipatedResourceDeltas(qdd.AnticipatedResourceDeltas);
        
        RefreshReady(qdd);
        RefreshFixedUpdatingEnabled();

        DoorDeconstructionQueued?.Invoke(qdd);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mirror of AddDoorDeconstruct; returns false with no side effects when nothing is queued.
    /// </summary>
    bool TryRemoveDoorDeconstruct(Door door)
    {
        if (_doorRemoves.Remove(door, out var qdd))
        {
            bool removedFromOrdered = _orderedDoorRemoves.Remove(qdd);
            void _RemoveFromCell(IntVector2 cell)
            {
                var items = _doorRemovesByCell[cell];
                removedFromOrdered = items.Remove(qdd);
                if (items.Count is 0)
                    _doorRemovesByCell.Remove(cell);
            }
            _RemoveFromCell(door.Location.Cell);
            _RemoveFromCell(door.Location.OppositeCell);
            
            ((IQueuedConstructionMembers)qdd).OnRemoved();
            RefreshFixedUpdatingEnabled();
            SubtractAnticipatedResourceDeltas(qdd.AnticipatedResourceDeltas);

            DoorDeconstructionUnqueued?.Invoke(qdd);
            AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    bool TryRemoveDoorDeconstruct(DoorInfo di)
    {
        var door = Ship.Doors.GetExactDoor(di);
        return door is not null && TryRemoveDoorDeconstruct(door);
    }

    /// <summary>
    /// Repairs are not indexed by cell, so RefreshPartRect never reaches them; only this call and
    /// RefreshAll refresh them.
    /// </summary>
    void AddPartRepair(QueuedPartRepair qpr)
    {
        _partRepairs.Add(qpr.Part, qpr);
        _orderedPartRepairs.Add(qpr);
        
        AddAnticipatedResourceDeltas(qpr.AnticipatedResourceDeltas);

        RefreshReady(qpr);
        RefreshFixedUpdatingEnabled();

        PartRepairQueued?.Invoke(qpr);
        AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
    }

    bool TryRemovePartRepair(Part part)
    {
        if (_partRepairs.Remove(part, out var qpr))
        {
            bool removedFromOrdered = _orderedPartRepairs.Remove(qpr);
            ((IQueuedConstructionMembers)qpr).OnRemoved();
            RefreshFixedUpdatingEnabled();

            SubtractAnticipatedResourceDeltas(qpr.AnticipatedResourceDeltas);

            PartRepairUnqueued?.Invoke(qpr);
            AnyConstructionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unless batching, re-checks items in and around the new part's Rect, plus constructions tied
    /// to its prohibited cells and categories.
    /// </summary>
    void OnPhysicalPartAdded(Part part)
    {
        _cachedHasHighPriorityParts = null;
        if (!_isDoingBatchUpdate)
            RefreshPartRect(part.Rect, part.Rules.GetProhibitedCategoryCells(part.Location, part.Rotation), part.Rules.ProhibitedBy);
    }

    void OnPhysicalPartRemoved(Part part)
    {
        _cachedHasHighPriorityParts = null;
        // Doors on the part's edges that are not themselves queued for removal are collected now.
        // The deferred step then finishes the deconstruction and, if the part had underlying IDs,
        // handles each physical piece beneath it. It cancels that piece's queued construction if
        // there is one; otherwise it queues a deconstruction for a matching piece, and it then
        // queues the collected doors to be rebuilt.
        if (_partRemoves.ContainsKey(part))
        {
            List<DoorInfo> doorsToRebuild = null;
            foreach (var loc in DoorsManager.GetAllDoorLocationsFor(part.Rect))
            {
                var door = Ship.Doors[loc];
                if (door is not null && !_doorRemoves.ContainsKey(door))
                {
                    doorsToRebuild ??= new();
                    doorsToRebuild.Add(door);
                }
            }
            Sim.EnqueueDeterministic(Ship.UniqueID, () =>
            {
                // If something else already cancelled the deconstruction before this runs, nothing
                // else in the block happens.
                if (TryRemovePartDeconstruct(part))
                {
                    // Add deconstructions back for underlying parts too (!)
                    if (part.Rules.UnderlyingPart != default || part.Rules.UnderlyingPartPerTile != default)
                    {
                        foreach (var p in part.PhysicalRect)
                        {
                            var underlying = Ship.Parts[p, PartRectType.Normal];
                            // The construction is cancelled as a side effect of this test; a piece
                            // that had one is not also deconstructed.
                            if (underlying is not null && !TryRemovePartConstruct(underlying))
                            {
                                if (underlying.Rules.MatchesID(part.Rules.UnderlyingPart) || underlying.Rules.MatchesID(part.Rules.UnderlyingPartPerTile))
                                {
                                    if (!IsDeconstructionQueued(underlying, includeUnderlying: true))
                                        AddPartDeconstruct(new(underlying));
                                }
                            }
                        }
                    }
                    
                    if (doorsToRebuild is not null)
                    {
                        foreach (var door in doorsToRebuild)
                            AddDoorConstruct(new(Ship, door, isRepair: false, allowPartialConstruction: false));
                    }
                }
            });
        }
        // A removed part that was itself queued for construction is untracked at once, with its
        // remaining bookkeeping deferred.
        if (_partAdds.ContainsKey(part))
        {
            TryRemovePartConstructDeterministic(part);
        }
        else
        {
            // When a destroyed part underlies a non-underlying construction queued on its
            // Location, the deferred step cancels that construction and its underlying
            // constructions. It then leaves a destroyed-part marker for the construction unless
            // one already covers its Rect.
            if (part.Health <= 0)
            {
                var existingT = GetQueuedConstruction(part.Location, includeUnderlying: false);
                if (existingT is { } existing)
                {
                    var existingPi = existing.Part;
                    if (part.IsUnderlyingOf(existingPi, false))
                    {
                        Sim.EnqueueDeterministic(Ship.UniqueID, () =>
                        {
                            if (TryRemovePartConstruct(existingPi))
                            {
                                // Remove underlying part constructions too.
                                foreach (var underlying in existingPi.GetUnderlyingConstructions())
                                    TryRemovePartConstruct(underlying);

                                if (!Ship.DestroyedParts.HasPartAt(existingPi.Rect, PartRectType.Normal))
                                    Ship.DestroyedParts.CreateDestroyedPart(existingPi.Rules, existingPi.Location, existingPi.Rotation);
                            }
                        });
                    }
                }
            }
        }
        
        // If this part has a queued repair, cancel the repair, it obviously got damaged or destroyed!
        if (_partRepairs.ContainsKey(part))
        {
            // Deferred like the other removals in this handler.
            Sim.EnqueueDeterministic(Ship.UniqueID, () =>
            {
                TryRemovePartRepair(part);
            });
        }

        // Unless batching, the surroundings are re-checked. RefreshUnderlyingPartRemoves runs only
        // for parts whose rules define no underlying part.
        if (!_isDoingBatchUpdate)
        {
            RefreshPartRect(part.Rect, part.Rules.GetProhibitedCategoryCells(part.Location, part.Rotation), part.Rules.ProhibitedBy);
            if (part.Rules.UnderlyingPart == default && part.Rules.UnderlyingPartPerTile == default)
                RefreshUnderlyingPartRemoves(part.Rect);
        }
    }

    /// <summary>
    /// Only a finished door replaces its queued construction; a door still under construction
    /// leaves the queue entry in place.
    /// </summary>
    void OnPhysicalDoorAdded(Door door)
    {
        if (!door.IsUnderConstruction)
        {
            Sim.EnqueueDeterministic(Ship.UniqueID, () =>
            {
                TryRemoveDoorConstruct(door);
            });
        }
    }

    void OnPhysicalDoorRemoved(Door door)
    {
        // A door flagged ConvertingToUnderConstruction keeps its queued deconstruction; any other
        // removal clears it, deferred.
        if ((door.Flags & DoorFlags.ConvertingToUnderConstruction) == 0)
        {
            Sim.EnqueueDeterministic(Ship.UniqueID, () =>
            {
                TryRemoveDoorDeconstruct(door);
            });
        }
    }

    /// <summary>
    /// Activation and deactivation can change readiness, so every item is re-checked.
    /// </summary>
    protected override void OnComponentActivated() => RefreshAll();
    protected override void OnComponentDeactivated() => RefreshAll();

    /// <summary>
    /// Keeps _blockedAdds current while the item is queued, updating it under a lock on the set.
    /// </summary>
    void OnPartConstructionBlocked(object? sender, QueuedPartConstruction qpc)
    {
        lock (_blockedAdds)
        {
            _blockedAdds.Add(qpc);
        }
    }

    void OnPartConstructionUnblocked(object? sender, QueuedPartConstruction qpc)
    {
        lock (_blockedAdds)
        {
            _blockedAdds.Remove(qpc);
        }
    }

    /// <summary>
    /// Passes false while crew exit is not allowed and null otherwise, so the item decides for
    /// itself. True is never passed from here.
    /// </summary>
    void RefreshReady(IQueuedConstructionMembers qcm) => qcm.RefreshReady(_allowCrewExit is false ? false : null);

    /// <summary>
    /// Refreshes every item of all five kinds, each kind in queue order.
    /// </summary>
    void RefreshAll()
    {
        for (int i = 0; i < _orderedPartAdds.Count; i++)
            RefreshReady(_orderedPartAdds[i]);
        for (int i = 0; i < _orderedPartRemoves.Count; i++)
            RefreshReady(_orderedPartRemoves[i]);
        for (int i = 0; i < _orderedDoorAdds.Count; i++)
            RefreshReady(_orderedDoorAdds[i]);
        for (int i = 0; i < _orderedDoorRemoves.Count; i++)
            RefreshReady(_orderedDoorRemoves[i]);
        for (int i = 0; i < _orderedPartRepairs.Count; i++)
            RefreshReady(_orderedPartRepairs[i]);
    }

    /// <summary>Refreshes the queued constructions/deconstructions that could be affected by a part in
    /// <paramref name="affectedRegion"/> being added/removed.  You can also send the prohibited cells and categories
    /// too.</summary>
    void RefreshPartRect(IntRect affectedRegion, IEnumerable<(ID<ProhibitCategory>, IntVector2)> prohibitedCells = null, IEnumerable<ID<ProhibitCategory>> prohibitedBy = null, bool doorsOnly = false)
    {
        // With at most one physical part (and doorsOnly false), the cell-based lookup is skipped
        // and every item is refreshed.
        if (!doorsOnly && Ship.Parts.Count <= 1)
        {
            RefreshAll();
            return;
        }

        // The +1 inflate is to make things like doors (doorsOnly=true) get refreshed.
        foreach (var cell in affectedRegion.Inflate(1))
        {
            // For each cell it re-checks part constructions covering the cell, constructions that
            // registered one of prohibitedBy's categories at the cell, and part deconstructions
            // covering the cell.
            if (!doorsOnly)
            {
                if (_partAddsByCell.TryGetValue(cell, out var constructionsHere))
                {
                    foreach (var constructionHere in constructionsHere)
                        RefreshReady(constructionHere);
                }

                if (prohibitedBy is not null)
                {
                    foreach (var prohibit in prohibitedBy)
                    {
                        // Items prohibited due to having something blocking where they want to be.
                        if (_partAddsByProhibited.TryGetValue((prohibit, cell), out constructionsHere))
                        {
                            foreach (var constructionHere in constructionsHere)
                                RefreshReady(constructionHere);
                        }
                    }
                }

                if (_partRemovesByCell.TryGetValue(cell, out var deconstructionsHere))
                {
                    foreach (var deconstructionHere in deconstructionsHere)
                        RefreshReady(deconstructionHere);
                }
            }

            // Door items are checked in every mode; these are the only ones a doorsOnly call
            // touches.
            if (_doorAddsByCell.TryGetValue(cell, out var doorConstructionsHere))
            {
                foreach (var doorConstructionHere in doorConstructionsHere)
                    RefreshReady(doorConstructionHere);
            }

            if (_doorRemovesByCell.TryGetValue(cell, out var doorDeconstructionsHere))
            {
                foreach (var doorDeconstructionHere in doorDeconstructionsHere)
                    RefreshReady(doorDeconstructionHere);
            }
        }
        
        if (!doorsOnly && prohibitedCells is not null)
        {
            // The changed part's prohibited cells are not grown and their categories are ignored.
            // Any part construction or deconstruction on those cells is re-checked.
            foreach (var (_, cell) in prohibitedCells)
            {
                if (_partAddsByCell.TryGetValue(cell, out var constructionsHere))
                {
                    foreach (var constructionHere in constructionsHere)
                        RefreshReady(constructionHere);
                }
                if (_partRemovesByCell.TryGetValue(cell, out var deconstructionsHere))
                {
                    foreach (var deconstructionHere in deconstructionsHere)
                        RefreshReady(deconstructionHere);
                }
            }
        }
    }

    void RefreshUnderlyingPartRemoves(IntRect affectedRegion)
    {
        // The three pooled collections are returned by using. The queue orders parts by Manhattan
        // distance from the region, so the search spreads outward from the nearest parts first.
        using var queue = TempMinQueue<Part>.Alloc(Comparer<Part>.Create((p1, p2) => p1.PhysicalRect.ManhattanDistanceTo(affectedRegion).CompareTo(p2.PhysicalRect.ManhattanDistanceTo(affectedRegion))));
        using var visited = TempHashSet<Part>.Alloc();
        using var keepArounds = TempHashSet<Part>.Alloc();
        {
            // The first physical part found around the region seeds the search. Every other
            // distinct part found there goes into keepArounds, the set of parts the search must
            // reach.
            foreach (var cell in affectedRegion.Inflate(1))
            {
                if (Ship.Parts[cell, PartRectType.Physical] is { } p)
                {
                    if (visited.Count is 0)
                    {
                        visited.Add(p);
                        queue.Enqueue(p);
                    }
                    else if (!visited.Contains(p))
                    {
                        keepArounds.Add(p);
                    }
                }
            }
            // With fewer than two distinct parts around the region there is nothing to connect, so
            // no search runs.
            if (keepArounds.Count is 0)
                return;
        }
        while (queue.Count > 0)
        {
            var part = queue.Dequeue();
            // Each visited part gets two re-checks: its queued deconstruction if the
            // deconstruction's rules are underlying, and any construction at its Location that
            // uses temp per-tile parts.
            if (_partRemoves.TryGetValue(part, out var existing))
            {
                if (existing.Part.Rules.IsUnderlying)
                    RefreshReady(existing);
            }

            if (_partAddsByCell.TryGetValue(part.Location, out var addsHere))
            {
                for (int i = 0; i < addsHere.Count; i++)
                {
                    var add = addsHere[i];
                    if (add.Part.Rules.TempConstructionPartPerTile != default)
                        RefreshReady(add);
                }
            }

            // Two neighbours connect only when the adjacency toward the neighbour is among the
            // neighbour's allowed contiguity flags. That mask is rotated two steps further than
            // its own rotation so that it faces back toward this part. Cells inside the region are
            // skipped, so the search has to go around it.
            var contiguity = part.Rules.AllowedContiguity.RotateFlip(part.Rotation, part.FlipX);
            foreach (var (cell, adjacency) in part.PhysicalRect.GetAdjacentCellsWithAdjacency(contiguity))
            {
                if (affectedRegion.Contains(cell))
                    continue;
                if (Ship.Parts[cell, PartRectType.Physical] is { } other)
                {
                    var otherContiguity = other.Rules.AllowedContiguity.RotateFlip(Mathx.Wrap(other.Rotation + 2, 4), other.FlipX);
                    if ((adjacency & otherContiguity) is AdjacencyFlags.None)
                        continue;
                    if (!visited.Add(other))
                        continue;
                    if (keepArounds.Remove(other) && keepArounds.Count is 0) // If the last remaining keep around was removed,
                        return;                                              // we know all the adjacent ones are part of the
                    queue.Enqueue(other);                                    // same network, so we can end our job early.
                }
            }
            if (queue.Count is 0)
                break;
        }
    }

    /// <summary>
    /// Add and Subtract are exact opposites; queuing and then removing the same item returns each
    /// entry to its previous count.
    /// </summary>
    void AddAnticipatedResourceDeltas(IReadOnlyDictionary<ID<ResourceRules>, int> deltas)
    {
        foreach (var (resType, delta) in deltas)
            _anticipatedResourceDeltas.AddCount(resType, delta);
    }

    void SubtractAnticipatedResourceDeltas(IReadOnlyDictionary<ID<ResourceRules>, int> deltas)
    {
        foreach (var (resType, delta) in deltas)
            _anticipatedResourceDeltas.AddCount(resType, -delta);
    }

    /// <summary>
    /// Only the ordered lists and nuggets are written. Anticipated deltas, crew capacity and
    /// indexes are rebuilt by ReadFrom through the Add methods.
    /// </summary>
    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer is null)
            throw new ArgumentNullException(nameof(writer));
        writer.WriteToPath("PartAdds", _orderedPartAdds);
        writer.WriteToPath("PartRemoves", _orderedPartRemoves);
        writer.WriteToPath("DoorAdds", _orderedDoorAdds);
        writer.WriteToPath("DoorRemoves", _orderedDoorRemoves);
        writer.WriteToPath("PartRepairs", _orderedPartRepairs);
        writer.WriteToPath("DeconstructionNuggets", _deconstructionNuggets);
    }

    /// <summary>
    /// Each list is sorted before re-adding: parts by CompareTo or PartComparer, doors by CompareTo
    /// or by location. Load order therefore depends on the items and not on the saved order.
    /// Because the Add methods use Dictionary.Add, an entry already queued on this manager throws.
    /// Missing paths are skipped.
    /// </summary>
    public void ReadFrom(GenericSerialReader reader)
    {
        if (reader is null)
            throw new ArgumentNullException(nameof(reader));
        if (reader.HasValueAt("PartAdds"))
        {
            var partAdds = reader.ReadFromPath<List<QueuedPartConstruction>>("PartAdds");
            partAdds.Sort((p1, p2) => p1.Part.CompareTo(p2.Part));
            foreach (var partAdd in partAdds)
                AddPartConstruct(partAdd);
        }
        if (reader.HasValueAt("PartRemoves"))
        {
            var partRemoves = reader.ReadFromPath<List<QueuedPartDeconstruction>>("PartRemoves");
            partRemoves.Sort((p1, p2) => PartComparer<Part>.Instance.Compare(p1.Part, p2.Part));
            foreach (var partRemove in partRemoves)
                AddPartDeconstruct(partRemove);
        }
        if (reader.HasValueAt("DoorAdds"))
        {
            var doorAdds = reader.ReadFromPath<List<QueuedDoorConstruction>>("DoorAdds");
            doorAdds.Sort((d1, d2) => d1.Door.CompareTo(d2.Door));
            foreach (var doorAdd in doorAdds)
                AddDoorConstruct(doorAdd);
        }
        if (reader.HasValueAt("DoorRemoves"))
        {
            var doorRemoves = reader.ReadFromPath<List<QueuedDoorDeconstruction>>("DoorRemoves");
            doorRemoves.Sort((d1, d2) => d1.Door.Location.CompareTo(d2.Door.Location));
            foreach (var doorRemove in doorRemoves)
                AddDoorDeconstruct(doorRemove);
        }
        if (reader.HasValueAt("PartRepairs"))
        {
            var partRepairs = reader.ReadFromPath<List<QueuedPartRepair>>("PartRepairs");
            partRepairs.Sort((p1, p2) => PartComparer<Part>.Instance.Compare(p1.Part, p2.Part));
            foreach (var partRepair in partRepairs)
                AddPartRepair(partRepair);
        }
        // Salvage entries are read straight into the list without being re-registered, so the
        // update flag is refreshed here afterwards.
        if (reader.HasValueAt("DeconstructionNuggets"))
        {
            reader.ReadContentFromPath("DeconstructionNuggets", _deconstructionNuggets);
            RefreshFixedUpdatingEnabled();
        }
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // On a change, RefreshAll runs so every item sees the new forceReady value. While exit is
        // disallowed, nothing else runs this tick, not even the switch-off check at the end.
        var previousAllowCrewExit = _allowCrewExit;
        _allowCrewExit = Ship.AllowAutoCrewExit;
        if (_allowCrewExit != previousAllowCrewExit) // if allowing/disallowing crew exit,
            RefreshAll(); // recalculate levels and stuff
        if (!_allowCrewExit)
            return;

        // For each ready sink with capacity left, the shortfall is the capacity minus the
        // confirmed delivery already requested. Example: capacity 10 with 6 requested records a
        // shortfall of 4. Sinks whose request already covers capacity are skipped.
        using var refundsNeeded = TempList<(IResourceSink sink, int refundQty)>.Alloc();
        using var sinks = TempList<IResourceSink>.Alloc();
        GetAllConstructionSinks(sinks);
        bool hasNonPartialConstruction = false;
        foreach (var sink in sinks)
        {
            var capacity = sink.GetRemainingCapacity(sink.ResourceType);
            if (capacity > 0)
            {
                var requested = Ship.Resources.GetRequestedDelivery(sink, MPValueType.Confirmed);
                if (requested < capacity)
                {
                    refundsNeeded.Add((sink, capacity - requested));
                    if (!sink.AllowPartialConstruction)
                        hasNonPartialConstruction = true;
                }
            }
        }
        HasSinksNeedingResources = refundsNeeded.Count > 0;
        // At most ConstructionResourceSearchesPerTick shortfalls are served per tick. Each one is
        // picked at random and removed from the list, and the rest wait for later ticks.
        for (int i = 0; i < Ship.Rules.ConstructionResourceSearchesPerTick && refundsNeeded.Count > 0; i++)
        {
            var (sink, quantity) = Rand.RemoveElement(refundsNeeded);
            Ship.Resources.TransferConstructionResourcesTo(sink.ResourceType, quantity, sink);
        }
        // Low-priority deconstructions are re-checked on every tick.
        var lowPriorities = QueuedPartDeconstruction.GetLowPriorityDeconstructions(Ship);
        for (int i = 0; i < lowPriorities.Count; i++)
            RefreshReady(lowPriorities[i]);
        // Cancel everything if non-partial constructions are stuck without enough resources.
        if (hasNonPartialConstruction && HasSinksNeedingResources && !Ship.Resources.HasConstructionTransferJobs(MPValueType.Confirmed) && !HasFullyReadyDeconstructions() &&
            !HasFreeConstructionRepairProgress() && HasNegativeResources())
        {
            // Cancelling needs every condition to hold: a stuck sink that disallows partial
            // construction, no confirmed transfer jobs, no fully ready deconstructions, no ready
            // build or repair with progress left, and some construction resource below zero.
            // Prepurchased resources are then refunded.
            CancelAll(cancelPrePurchased: true);
        }


        // Check if there are nuggets we can pick up that the construction manager was using.
        if (_deconstructionNuggets.Count > 0 && !HasAnyResourceUsageQueued)
        {
            // This runs only while no construction or repair is queued. The spare capacity per
            // resource is computed once per tick and cached. The scan starts at a random index and
            // wraps around. searches caps the number of GetBestReceivingSink calls across all
            // nuggets.
            TempList<Nugget>? nuggetsToRemove = null;
            using var morePickUpsThere = TempDictionary<ID<ResourceRules>, int>.Alloc();
            int searches = Ship.Rules.ConstructionNuggetSinkSearchesPerTick;
            int randIndex = Rand.Int32(0, _deconstructionNuggets.Count - 1);
            for (int i = 0; i < _deconstructionNuggets.Count && searches > 0; i++)
            {
                var index = Mathx.Wrap(i + randIndex, 0, _deconstructionNuggets.Count - 1);
                var not = _deconstructionNuggets[index];
                // Nuggets belonging to another Sim are collected here and removed after the loop.
                if (not.Sim != Sim) // Happens when reverting construction probably.
                {
                    nuggetsToRemove ??= TempList<Nugget>.Alloc();
                    nuggetsToRemove.Add(not);
                    continue;
                }
                if (!morePickUpsThere.TryGetValue(not.ResourceType, out var morePickUps))
                {
                    morePickUps = Ship.Resources.GetUsableConstructionResourceTotal(not.ResourceType, true, MPValueType.Confirmed) - Ship.Resources.GetResourceTotal(not.ResourceType, true, true, false, true, false, MPValueType.Confirmed);
                    morePickUpsThere.Add(not.ResourceType, morePickUps);
                }
                if (morePickUps > 0)
                {
                    // The amount to move is the nugget's quantity minus what is already expected
                    // to be picked up, capped by the spare capacity. Example: quantity 10, 4
                    // anticipated and 3 spare gives min(6, 3) = 3.
                    var capacity = Ship.Resources.GetAnticipatedPickUp(not, MPValueType.Confirmed);
                    var quantity = not.Quantity - capacity;
                    quantity = Mathx.Min(quantity, morePickUps);
                    while (quantity > 0 && searches > 0)
                    {
                        var sink = Ship.Resources.GetBestReceivingSink(not, quantity, MPValueType.Confirmed, out int receivableQuantity);
                        --searches;
                        if (sink is not null)
                        {
                            var amount = Mathx.Min(quantity, receivableQuantity);
                            // Each transfer moves the smaller of the remaining amount and what the
                            // sink can take, and both budgets drop by that amount.
                            var transfer = Ship.Resources.ManualResourceTransfer(not, sink, amount, false, TradeType.None, 0, false, true, Ship.Jobs.AllocGlobalJobID());
                            transfer.PlayerTimeIssued = App.Clock.Time;
                            quantity -= amount;
                            morePickUps -= amount;
                        }
                        else
                        {
                            // A nugget with no receiving sink is kept while any work, such as a
                            // deconstruction, is queued; otherwise it is dropped.
                            if (HasAnyQueued) // more resources could come in!
                                break;
                            _deconstructionNuggets.RemoveAt(index);
                            // Decrementing i offsets the loop's increment, so the element that
                            // shifted into the freed slot is visited next.
                            --i;
                            break;
                        }
                    }
                    // The reduced spare capacity is stored so later nuggets of the same resource
                    // see it. A nugget is removed only once its whole remaining quantity is
                    // placed; nuggets skipped for lack of capacity stay listed.
                    morePickUpsThere[not.ResourceType] = morePickUps;
                    if (quantity <= 0)
                    {
                        _deconstructionNuggets.RemoveAt(index);
                        --i;
                    }
                }
            }
            if (nuggetsToRemove is not null)
            {
                foreach (var not in nuggetsToRemove)
                    _deconstructionNuggets.Remove(not);
                // Returned manually, since this list is not held by a using.
                nuggetsToRemove.Dispose();
            }
        }

        // Nothing is left to do, so fixed updating switches off.
        if (!HasAnyQueued && _deconstructionNuggets.Count is 0)
            RefreshFixedUpdatingEnabled();
    }

    /// <summary>
    /// Scans the ship's construction resources from last to first and returns true as soon as one
    /// usable total is below zero.
    /// </summary>
    bool HasNegativeResources()
    {
        for (int i = Ship.Rules.ConstructionResources.Count - 1; i >= 0; --i)
        {
            var res = Ship.Rules.ConstructionResources[i];
            var qty = Ship.Resources.GetUsableConstructionResourceTotal(res, true, MPValueType.Confirmed);
            if (qty < 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when some part deconstruction is fully ready or some door deconstruction is ready.
    /// </summary>
    bool HasFullyReadyDeconstructions()
    {
        if (_orderedPartRemoves.Any(qpd => qpd.IsReady is QueuedPartDeconstruction.ReadyState.Full))
            return true;
        if (_orderedDoorRemoves.Any(qdd => qdd.IsReady))
            return true;
        return false;
    }

    /// <summary>
    /// True when a ready construction's tracker is below its MaxProgress, or a ready repair's part
    /// is below the tracker's MaxRepairHealth. Ready items without a tracker do not count.
    /// </summary>
    bool HasFreeConstructionRepairProgress()
    {
        for (int i = _orderedPartAdds.Count - 1; i >= 0; --i)
        {
            var qpc = _orderedPartAdds[i];
            if (qpc.IsReady)
            {
                var tracker = qpc.GetTracker(out _);
                if (tracker is not null && tracker.Progress < tracker.MaxProgress)
                    return true;
            }
        }
        for (int i = _orderedPartRepairs.Count - 1; i >= 0; --i)
        {
            var qpr = _orderedPartRepairs[i];
            if (qpr.IsReady)
            {
                var tracker = PartRepairTracker.GetRepairTracker(qpr.Part);
                if (tracker is not null && qpr.Part.Health < tracker.MaxRepairHealth)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This manager calls these through explicit casts. forceReady is null to let the item decide
    /// and false to force it not ready.
    /// </summary>
    public interface IQueuedConstructionMembers
    {
        void RefreshReady(bool? forceReady = null);

        void OnRemoved();
    }

    /// <summary>
    /// Implemented by part components. OnDeconstructing is called when their part's deconstruction
    /// is queued, and OnNotDeconstructing when it is unqueued.
    /// </summary>
    public interface IDeconstructionNotify
    {
        void OnDeconstructing();

        void OnNotDeconstructing();
    }
}
