/*
 * Tracks a ship's crew at two levels: souls assigned to the ship, with those not aboard it
 * mirrored in an off-ship list, and physical crew aboard, kept in a circular list ordered by next
 * update time and indexed by grid cell. Creation, assignment, boarding and deletion go through
 * AssignCrew/UnassignCrew and AddCrew/RemoveCrew, which keep those lists, the update order and
 * simulation registration consistent. Each fixed tick a pre-update proxy advances CrewTime, picks
 * the crew that are due and runs their jobs. FixedUpdate then auto-fills one crew source and runs
 * movement, post-movement and quad updates over that same index range.
 */
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Performance;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew;

[ReflectiveSerialization(Explicit = true)]
internal partial class ShipCrewManager : PermanentShipComponent, ShipCrew.IShipCrewManagerMembers
{
    /// <summary>
    /// Margin in cells added around any rectangle the cell-to-crew grid grows to cover, so small
    /// moves past the current edge don't force a new grid each time.
    /// </summary>
    private const int EXTEND_EDGE_BY = 5;

    /// <summary>
    /// Raised at the end of AssignCrew, after HomeShip is set and the off-ship list is updated.
    /// </summary>
    public event EventHandler<CrewSoul>? CrewAssigned; 
    /// <summary>
    /// Raised at the end of UnassignCrew, after HomeShip is cleared and the soul has left its crew
    /// source.
    /// </summary>
    public event EventHandler<CrewSoul>? CrewUnassigned; 

    /// <summary>
    /// Separate component in fixed-update bucket -14 that runs OnPreFixedUpdate; it picks the crew
    /// range that this component's FixedUpdate then processes.
    /// </summary>
    private readonly CustomFixedUpdateProxy _onPreFixedUpdateProxy;

    /// <summary>
    /// Crew aboard, in rotated order: reading from _nextCrewToUpdate to the end and then from 0 up
    /// to it gives non-decreasing NextUpdateAt, as VerifyListOrder checks. Entries before the head
    /// were already advanced this cycle, so they hold the later times.
    /// </summary>
    private readonly List<ShipCrew> _onShip = new();
    private readonly List<CrewSoul> _assigned = new();
    /// <summary>
    /// Souls assigned here that are not aboard this ship; AssignCrew, UnassignCrew, AddCrew and
    /// RemoveCrew keep it a subset of _assigned.
    /// </summary>
    private readonly List<CrewSoul> _offShip = new();
    /// <summary>
    /// Per-tick scratch data, one slot per crew in the current update range, indexed by list index
    /// minus _updateStartIndex; FixedUpdate grows it when the range is larger.
    /// </summary>
    private ShipCrew.CrewUpdateData[] _crewUpdateData = new ShipCrew.CrewUpdateData[8];
    /// <summary>
    /// Crew per ship cell, created and grown by EnlargeToFit; a cell maps to grid index cell +
    /// _cellsToCrewsOffset.
    /// </summary>
    private Fast2DArray<TempList<ShipCrew>> _cellsToCrews;
    private IntVector2 _cellsToCrewsOffset;
    /// <summary>
    /// Head of the rotated order in _onShip: the crew with the earliest NextUpdateAt.
    /// </summary>
    private int _nextCrewToUpdate;
    /// <summary>
    /// Range of _onShip indices due this tick, set by OnPreFixedUpdate and read by FixedUpdate; the
    /// end can pass Count, so users index modulo Count.
    /// </summary>
    private int _updateStartIndex;
    private int _updateEndIndex;
    /// <summary>
    /// Counter that picks, round-robin, the one crew source AutoFillCrewSources examines each tick.
    /// </summary>
    private int _nextAutoFillSource;
    private static readonly IReadOnlyList<ShipCrew> s_emptyCrewList = new List<ShipCrew>();

    public IReadOnlyList<ShipCrew> OnShip => _onShip;
    public IReadOnlyList<CrewSoul> Assigned => _assigned;
    /// <summary>
    /// Both filters run again on each enumeration, splitting the crew aboard by whether their
    /// soul's home ship is this one.
    /// </summary>
    public IEnumerable<ShipCrew> OnShipAssigned => _onShip.Where(c => c.Soul.HomeShip == Ship);
    public IEnumerable<ShipCrew> OnShipUnassigned => _onShip.Where(c => c.Soul.HomeShip != Ship);
    public IReadOnlyList<CrewSoul> OffShipAssigned => _offShip;

    public CrewRules Rules => GameApp.Rules.Crew;

    public int TotalCrewCapacity => Ship.Parts.TotalCrewCapacity;

    public int TotalCrewCapacityWithConstruction => 
        TotalCrewCapacity + (Ship.OptionalConstructionManager?.CrewCapacityDelta ?? 0);

    /// <summary>
    /// Negative when more souls are assigned than the parts hold; AdjustCrewPopulation uses the
    /// sign to create or delete crew.
    /// </summary>
    public int RemainingCrewCapacity => TotalCrewCapacity - _assigned.Count;
    /// <summary>The ship's own crew, aboard or not.</summary>
    public int Count => _assigned.Count;
    public int RemainingCrewCapacityWithConstruction => TotalCrewCapacityWithConstruction - _assigned.Count;

    /// <summary>
    /// Example: 7 assigned souls at a CostPerCrew of 50 give 350.
    /// </summary>
    public int TotalMoneyValue => _assigned.Count * Rules.CostPerCrew;

    [Serialize]
    public int KilledCrew { get => p_killedCrew; set => p_killedCrew = Mathx.Max(0, value); } int p_killedCrew;

    /// <summary>
    /// Clock in crew-update units: it rises by Interval × CrewUpdatesPerSecond per fixed tick, and
    /// each crew is updated once per unit.
    /// </summary>
    public double CrewTime { get; private set; }
    /// <summary>
    /// Adds the part of the current fixed step already elapsed. Example: CrewTime 40, TValue 0.5,
    /// Interval 1/60 s and 10 updates per second give 40 + 0.5 × 1/60 × 10 ≈ 40.083. Without a
    /// simulation the tick value is returned as is.
    /// </summary>
    public double InterpolatedCrewTime
    {
        get
        {
            if (Sim != null) {
                return CrewTime + Sim.FixedUpdater.TValue * (float)Sim.FixedUpdater.Interval
                    * Rules.CrewUpdatesPerSecond;
            } else {
                return CrewTime;
            }
        }
    }


    public ShipCrewManager(Ship ship) : base(ship)
    {
        // The proxy uses bucket -14 and this component -13; FixedUpdate relies on the range the
        // proxy's OnPreFixedUpdate sets in the same tick.
        FixedUpdateBucket = -13;

        _onPreFixedUpdateProxy = new CustomFixedUpdateProxy(
            -14,
            OnPreFixedUpdate, ship);
        ship.Components.Add(_onPreFixedUpdateProxy);

        // Starts this component and the proxy disabled, since no crew are aboard yet and
        // OnPreFixedUpdate indexes _onShip unchecked.
        RefreshFixedUpdatingEnabled();
        ship.Components.Add(this);
    }

    /// <summary>
    /// Folds the update switch, crew clock, update head and both list sizes into the hash, so
    /// diverging crew scheduling changes it.
    /// </summary>
    public void GetIntegrityHash(IntegrityHash iHash)
    {
        FixedUpdatingEnabled.GetIntegrityHash(iHash);
        CrewTime.GetIntegrityHash(iHash);
        _nextCrewToUpdate.GetIntegrityHash(iHash);
        _onShip.Count.GetIntegrityHash(iHash);
        _assigned.Count.GetIntegrityHash(iHash);
    }

    /// <summary>
    /// Spawns count crew at the source's idle location with random facing. Every crew is assigned
    /// to the ship, but only as many as the source still has room for are assigned to the source; a
    /// count of zero or less does nothing.
    /// </summary>
    public void CreateCrewsAtSource(CrewSource source, int count, Queue<CrewSoul>? soulCache = null)
    {
        if (source == null) {
            throw new ArgumentNullException(nameof(source));
        }
        if (source.Ship != Ship) {
            throw new InvalidOperationException(
                "The specified crew source does not belong to the ship.");
        }

        for (var i = 0; i < count; ++i)
        {
            GetCrewSpawnLocRot(source, out Vector2 loc, out Direction rot);
            ShipCrew crew = CreateCrew(loc, rot, soulCache);
            if (source.RemainingCapacity > 0) {
                source.AssignCrew(crew.Soul);
            }
        }
    }

    /// <summary>
    /// Takes a soul from soulCache if it has one, else makes a new one with a random value and the
    /// default role. The soul is assigned before the body is added, so AddCrew sees HomeShip equal
    /// to this ship and drops the soul from _offShip if AssignCrew listed it there.
    /// </summary>
    public ShipCrew CreateCrew(Vector2 loc, Direction rot, Queue<CrewSoul>? soulCache = null)
    {
        var soul = soulCache != null && soulCache.Count > 0
            ? soulCache.Dequeue()
            : new CrewSoul(null, Rand.UInt32(), Ship.Roles.DefaultRole.ID, -1);

        AssignCrew(soul);

        var crew       = new ShipCrew(soul, loc, rot);
        soul.Form      = crew;
        AddCrew(crew);

        return crew;
    }

    /// <summary>
    /// Spreads count new crew over crew sources by free slots, higher AssignmentPriority first, and
    /// returns how many were placed, fewer than count once every source is full. Example: count 5,
    /// sources A and B at priority 10 with 2 and 1 free, C at priority 3 with 4 free: A gets 2 and
    /// B 1 in random order, then C gets 2, and 5 is returned.
    /// </summary>
    public int CreateCrewsAtRandomParts(int count, Queue<CrewSoul>? soulCache = null)
    {
        if (count <= 0) {
            return 0;
        }

        // The reversed comparer makes the sorted dictionary enumerate the highest priority first.
        var partBuckets = new SortedDictionary<int, IntRouletteWheel<CrewSource>>(
            Comparer<int>.Create((a, b) => b.CompareTo(a)));
        var createList  = new Dictionary<CrewSource, int>();

        foreach (CrewSource source in CrewSource.GetAllOnShip(Ship))
        {
            if (!partBuckets.TryGetValue(source.Role.AssignmentPriority, out IntRouletteWheel<CrewSource>? bucket)) {
                partBuckets.Add(
                    source.Role.AssignmentPriority, bucket = new IntRouletteWheel<CrewSource>());
            }
            // Weight is the source's free slot count, so sources with more room are picked more
            // often.
            bucket.Add(source, source.Rules.Crew - source.AssignedCrew.Count);
        }

        int origCount = count;
        foreach (IntRouletteWheel<CrewSource> partBucket in partBuckets.Values)
        {
            // Each pick uses one slot: the source leaves the wheel, its weight drops by one, and
            // it returns only while weight remains, so no source is planned past its free slots
            // and the bucket empties when all are full.
            for (; count > 0 && partBucket.Count > 0; --count)
            {
                WeightedObject<CrewSource, int> wo = partBucket.RemoveRandom(Rand);
                createList.TryGetValue(wo.Object, out int curCount);
                createList[wo.Object] = curCount + 1;
                wo.Weight -= 1;

                if (wo.Weight > 0) {
                    partBucket.Add(wo); // Add back in if it still has some weight remaining.
                }
            }
            if (count <= 0) {
                break;
            }
        }

        // Crew are created only after planning ends, grouped per source.
        foreach ((CrewSource source, int amount) in createList)
        {
            CreateCrewsAtSource(source, amount, soulCache);
        }

        return origCount - count;
    }

    /// <summary>
    /// Makes this ship the soul's home; a soul already homed anywhere is rejected, and a role ID
    /// unknown on this ship falls back to the default role.
    /// </summary>
    public void AssignCrew(CrewSoul crew)
    {
        if (crew == null) {
            throw new ArgumentNullException(nameof(crew));
        }
        if (crew.HomeShip != null) {
            throw new InvalidOperationException(
                "The specified crew is already assigned to a ship.");
        }

        if (Ship.Roles.GetRoleByID(crew.RoleID) == null) {
            crew.RoleID = Ship.Roles.DefaultRole.ID;
        }

        _assigned.Add(crew);
        ((ICrewSoulMembers)crew).HomeShip = Ship;

        if (!crew.IsOnHomeShip) {
            _offShip.Add(crew);
        }

        CrewAssigned?.Invoke(this, crew);
    }

    /// <summary>
    /// Reverses AssignCrew: optionally leaves its job, leaves _assigned, _offShip and its crew
    /// source, clears HomeShip and, when killed is true, counts toward KilledCrew. Only souls homed
    /// on this ship are accepted.
    /// </summary>
    public void UnassignCrew(CrewSoul crew, bool killed = false, bool removeFromJob = true)
    {
        if (crew == null) {
            throw new ArgumentNullException(nameof(crew));
        }
        if (crew.HomeShip != Ship) {
            throw new InvalidOperationException(
                "The specified crew is not assigned to the ship.");
        }

        if (removeFromJob) {
            crew.Job?.UnassignCrew(crew);
        }
        _assigned.Remove(crew);

        // The off-ship check runs while HomeShip still names this ship, the same state in which
        // the soul was listed.
        if (!crew.IsOnHomeShip) {
            _offShip.Remove(crew);
        }

        ((ICrewSoulMembers)crew).HomeShip = null;
        crew.CrewSource?.UnassignCrew(crew);

        if (killed) {
            KilledCrew++;
        }

        CrewUnassigned?.Invoke(this, crew);
    }

    /// <summary>
    /// Puts a body aboard: indexes it in the cell grid, sets its Ship, schedules it and, if the
    /// soul is this ship's own, drops it from _offShip. A body already on a ship is rejected.
    /// </summary>
    public void AddCrew(ShipCrew crew, bool registerWithSim = true)
    {
        if (crew == null) {
            throw new ArgumentNullException(nameof(crew));
        }
        if (crew.Ship != null) {
            throw new InvalidOperationException(
                "The specified crew is already on a ship.");
        }

        AddCrewToCell(crew, crew.CurrentCell);
        var crewMembers = (IShipCrewMembers)crew;
        crewMembers.Ship = Ship;
        // NaN marks a body never scheduled; a random offset spreads new crew over the update cycle
        // instead of making all of them due on one tick.
        if (double.IsNaN(crew.NextUpdateAt)) {
            crewMembers.NextUpdateAt = Rand.Double();
        }
        // Off a ship, NextUpdateAt is kept relative to CrewTime (RemoveCrew subtracts it), so
        // adding CrewTime turns it into this ship's clock; e.g. relative 0.4 with CrewTime 120
        // gives 120.4.
        crewMembers.NextUpdateAt += CrewTime;
        // Must follow the time adjustment, because the insertion position is found by
        // NextUpdateAt.
        InsertCrewIntoUpdateList(crew);

        if (crew.Soul.HomeShip == Ship) {
            _offShip.Remove(crew.Soul);
        }

        if (registerWithSim) {
            Sim?.Crew.RegisterCrew(crew.Soul);
        }
    }

    /// <summary>
    /// Reverses AddCrew: unregisters, lists the soul as off-ship if it is this ship's own, clears
    /// Ship, drops the body from its cell and the update order, and makes NextUpdateAt relative to
    /// CrewTime again.
    /// </summary>
    public void RemoveCrew(ShipCrew crew, bool unregisterWithSim = true)
    {
        if (crew == null) {
            throw new ArgumentNullException(nameof(crew));
        }
        if (crew.Ship != Ship) {
            throw new InvalidOperationException(
                "The specified crew is not on the ship.");
        }

        if (unregisterWithSim) {
            Sim?.Crew.UnregisterCrew(crew.Soul);
        }

        if (crew.Soul.HomeShip == Ship) {
            _offShip.Add(crew.Soul);
        }

        ((IShipCrewMembers)crew).Ship = null;
        // A body missing from its cell means the grid and CurrentCell disagree, which is treated
        // as an internal error.
        if (!RemoveCrewFromCell(crew, crew.CurrentCell)) {
            throw new Exception(
                "Internal error: Crew was not present in the cells to crew map.");
        }

        // Removal searches by NextUpdateAt, so it must run before that value is made relative.
        RemoveCrewFromUpdateList(crew);
        ((IShipCrewMembers)crew).NextUpdateAt -= CrewTime;
    }

    /// <summary>
    /// Deletes index 0 again and again; the loop ends only because each deleted soul leaves
    /// _assigned.
    /// </summary>
    public void DeleteAllAssigned()
    {
        while (_assigned.Count > 0) {
            _assigned[0].Delete(false);
        }
    }

    /// <summary>
    /// Deletes the soul of each body aboard, including bodies whose home is another ship,
    /// re-reading index 0 until none remain.
    /// </summary>
    public void DeleteAllOnShip()
    {
        while (_onShip.Count > 0) {
            _onShip[0].Soul.Delete(false);
        }
    }

    /// <summary>
    /// Deletes up to count random own souls and returns how many went; stops early when none remain
    /// and returns 0 for a count of zero or less.
    /// </summary>
    public int DeleteRandomAssigned(int count)
    {
        int origCount = count;
        for (; count > 0 && _assigned.Count > 0; --count)
        {
            CrewSoul crew = Rand.SelectElement(_assigned);
            crew.Delete(false);
        }
        return origCount - count;
    }

    /// <summary>
    /// Aliases of the methods above, with the same results.
    /// </summary>
    public void Clear() => DeleteAllAssigned();
    public int RemoveRandomCrew(int count) => DeleteRandomAssigned(count);
    public int CreateCrewmenAtRandomParts(int count, Queue<CrewSoul>? soulCache = null) => CreateCrewsAtRandomParts(count, soulCache);

    /// <summary>
    /// Brings the own-crew count to part capacity, ignoring construction changes. Example: capacity
    /// 12 with 9 assigned creates up to 3 crew at random sources; with 15 assigned it deletes 3
    /// random souls.
    /// </summary>
    public void AdjustCrewPopulation()
    {
        int deltaCrew = RemainingCrewCapacity;
        if (deltaCrew > 0) {
            CreateCrewsAtRandomParts(deltaCrew);
        } else if (deltaCrew < 0) {
            DeleteRandomAssigned(-deltaCrew);
        }
    }

    public IReadOnlyList<ShipCrew> GetCrewAt(int column, int row) =>
        GetCrewAt(new IntVector2(column, row));

    /// <summary>
    /// Lazily yields crew row by row over the half-open rectangle, columns Left to Right - 1 and
    /// rows Top to Bottom - 1.
    /// </summary>
    public IEnumerable<ShipCrew> GetCrewAt(IntRect rect)
    {
        for (int y = rect.Top; y < rect.Bottom; ++y)
        {
            for (int x = rect.Left; x < rect.Right; ++x)
            {
                foreach (ShipCrew crew in GetCrewAt(x, y)) {
                    yield return crew;
                }
            }
        }
    }

    /// <summary>
    /// Fills the empty list with up to count own souls of lowest job priority, ascending; souls
    /// with no job rank as int.MinValue and come first. A parallel priority list stays sorted
    /// through binary search. Example with count 2 and priorities 5, 1, 3: [5], then [1, 5], then
    /// [1, 3, 5] trimmed to [1, 3].
    /// </summary>
    public void GetLowPriorityAssignedCrew(int count, List<CrewSoul> crew)
    {
        if (crew == null) {
            throw new ArgumentNullException(nameof(crew));
        }
        if (crew.Count > 0) {
            throw new ArgumentException("Crew list must be empty.", nameof(crew));
        }

        using var priorities = TempList<int>.Alloc();
        for (var i = 0; i < _assigned.Count; ++i)
        {
            CrewSoul soul = _assigned[i];
            int priority = soul.Job?.GetPriority(soul, false) ?? int.MinValue;
            int insert = priorities.BinarySearch(priority);
            if (insert < 0) {
                insert = ~insert;
            }

            // Positions at or past count can't make the cut, so they are skipped; an insertion
            // that overflows drops the current last entry.
            if (insert < count)
            {
                crew.Insert(insert, soul);
                priorities.Insert(insert, priority);
                if (crew.Count > count) {
                    crew.RemoveAt(crew.Count - 1);
                    priorities.RemoveAt(priorities.Count - 1);
                }
            }
        }
    }

    /// <summary>
    /// Writes own souls, then the souls of all bodies aboard, then the reflectively serialized
    /// members such as KilledCrew.
    /// </summary>
    public void WriteTo(GenericSerialWriter writer)
    {
        if (writer == null) {
            throw new ArgumentNullException(nameof(writer));
        }

        //sorting so it serializes deterministally
        var sortedAssigned = new List<CrewSoul>(_assigned);
        sortedAssigned.Sort((c1, c2) => c1.UniqueID.CompareTo(c2.UniqueID));

        writer.WriteToPath("Assigned", sortedAssigned);

        //sorting so it serializes deterministally
        var sortedOnShip = new List<CrewSoul>(_onShip.Select(c => c.Soul));
        sortedOnShip.Sort((c1, c2) => c1.UniqueID.CompareTo(c2.UniqueID));

        writer.WriteToPath("OnShip", sortedOnShip);
        writer.ReflectiveWrite(this);
    }

    /// <summary>
    /// Reads in WriteTo's order: souls are assigned first so AddCrew then sees them homed here and
    /// drops them from _offShip, and reflective members come last.
    /// </summary>
    public void ReadFrom(GenericSerialReader reader)
    {
        //assuming the ship is empty, don't call DeleteAllAssigned()

        if (reader == null) {
            throw new ArgumentNullException(nameof(reader));
        }
        var loadedCrew = reader.ReadFromPath<CrewSoul[]>("Assigned");
        foreach (CrewSoul crew in loadedCrew)
        {
            AssignCrew(crew);
        }

        var loadedOnShip = reader.ReadFromPath<CrewSoul[]>("OnShip");
        foreach (CrewSoul crew in loadedOnShip)
        {
            // Bodies come from the loaded souls' ShipCrew and are registered with the simulation
            // as they are added.
            AddCrew(crew.ShipCrew);
        }

        reader.ReflectiveRead(this);
    }

    /// <summary>
    /// Moves souls whose role ID this ship no longer knows to the default role.
    /// </summary>
    public void FixCrewWithNoRoles()
    {
        int defaultRoleID = Ship.Roles.DefaultRole.ID;
        foreach (CrewSoul crew in _assigned)
        {
            if (Ship.Roles.GetRoleByID(crew.RoleID) == null) {
                crew.RoleID = defaultRoleID;
            }
        }
    }

    /// <summary>
    /// Roles match by reference, and only souls that have a body are refreshed.
    /// </summary>
    public void RefreshCrewGraphicsWithRole(Role role)
    {
        if (role == null) {
            throw new ArgumentNullException(nameof(role));
        }

        foreach (CrewSoul crew in _assigned)
        {
            if (crew.Role == role) {
                crew.Form?.OnGraphicsRefreshNeeded();
            }
        }
    }

    /// <summary>
    /// Called when a crew body changes cell, keeping the grid in step.
    /// </summary>
    void ShipCrew.IShipCrewManagerMembers.OnCrewCellChanged(
        ShipCrew c, IntVector2 oldCell, IntVector2 newCell)
    {
        RemoveCrewFromCell(c, oldCell);
        AddCrewToCell(c, newCell);
    }

    /// <summary>
    /// On activation, registers every body aboard with the simulation; those in no part are
    /// collected and converted to space crew only after the loop, so no conversion runs while
    /// _onShip is enumerated. The list is allocated only when needed.
    /// </summary>
    [SuppressMessage(
        "ReSharper", "PossibleMultipleEnumeration", Justification = "They're the same")]
    protected sealed override void
        OnComponentActivated()
    {
        List<ShipCrew>? outAtSpace = null;
        foreach (ShipCrew crew in _onShip)
        {
            Sim.Crew.RegisterCrew(crew.Soul);
            if (crew.CurrentPart == null) {
                (outAtSpace ??= new()).Add(crew);
            }
        }

        if (outAtSpace != null)
        {
            foreach (ShipCrew crew in outAtSpace) {
                crew.ConvertToSpaceCrew();
            }
        }
    }

    /// <summary>
    /// On deactivation, unregisters every body aboard, and crew aboard whose home ship is elsewhere
    /// are unassigned from that ship without counting as killed. Then own souls not aboard are
    /// unassigned, looping over a pooled copy because UnassignCrew removes from _assigned.
    /// </summary>
    [SuppressMessage(
        "ReSharper", "ForCanBeConvertedToForeach", Justification = "The _assigned list is being modified in the loop.")]
    protected sealed override void OnComponentDeactivated()
    {
        foreach (ShipCrew crew in _onShip)
        {
            Sim.Crew.UnregisterCrew(crew.Soul);

            // If a crew is off his home ship, and the remote ship gets destroyed, unassign the crew soul
            if (crew.Soul.HomeShip != null && !crew.IsOnHomeShip) {
                crew.Soul.HomeShip.Crew.UnassignCrew(crew.Soul, false);
            }
        }

        using TempList<CrewSoul> assignedCopy = TempList<CrewSoul>.Alloc(_assigned);
        foreach (CrewSoul crew in assignedCopy) {
            if (!crew.IsOnHomeShip) {
                UnassignCrew(crew, false);
            }
        }
    }

    /// <summary>
    /// Inserts into the rotated order: a time earlier than entry 0's belongs between the head and
    /// the end, otherwise before the head, which shifts the head one right. With the head at 0,
    /// float.MaxValue sends every crew to the whole list. Example: times [5.2, 5.7, 4.3, 4.8] with
    /// head 2: 4.5 goes to index 3; 5.5 goes to index 1 and the head becomes 3.
    /// </summary>
    private void InsertCrewIntoUpdateList(ShipCrew c)
    {
        if (c == null) {
            throw new ArgumentNullException(nameof(c));
        }

        if (_onShip.Count == 0) {
            _onShip.Add(c);
        } else {
            double firstTime = _nextCrewToUpdate > 0 ? _onShip[0].NextUpdateAt : float.MaxValue;
            if (c.NextUpdateAt < firstTime)
            {
                // Insert at end
                int insert = _onShip.BinarySearch(
                    _nextCrewToUpdate, _onShip.Count - _nextCrewToUpdate, c,
                    ShipCrew.UpdateTimeComparer.Instance);
                if (insert < 0) {
                    insert = ~insert;
                }
                _onShip.Insert(insert, c);

            } else {
                // Insert at beginning
                int insert = _onShip.BinarySearch(
                    0, _nextCrewToUpdate, c, ShipCrew.UpdateTimeComparer.Instance);
                if (insert < 0) {
                    insert = ~insert;
                }
                _onShip.Insert(insert, c);
                ++_nextCrewToUpdate;
            }
        }

        // Turns updating on once the first crew is aboard.
        RefreshFixedUpdatingEnabled();
    }

    /// <summary>
    /// Mirrors InsertCrewIntoUpdateList to find which segment holds the crew; the search relies on
    /// NextUpdateAt still having its inserted value.
    /// </summary>
    private void RemoveCrewFromUpdateList(ShipCrew c)
    {
        double firstTime = _nextCrewToUpdate > 0 ? _onShip[0].NextUpdateAt : float.MaxValue;
        if (c.NextUpdateAt < firstTime)
        {
            // Remove from end
            int removeIndex = _onShip.BinarySearch(
                _nextCrewToUpdate, _onShip.Count - _nextCrewToUpdate, c,
                ShipCrew.UpdateTimeComparer.Instance);
            _onShip.RemoveAt(removeIndex);

            // Emptying the head segment leaves the head past the end; it wraps to 0, where the
            // earliest time now sits.
            if (_nextCrewToUpdate >= _onShip.Count) {
                _nextCrewToUpdate = 0;
            }
        } else {
            // Remove from beginning
            int removeIndex = _onShip.BinarySearch(
                0, _nextCrewToUpdate, c, ShipCrew.UpdateTimeComparer.Instance);
            _onShip.RemoveAt(removeIndex);
            // Removing an entry before the head moved every later entry down one slot, the head
            // included.
            --_nextCrewToUpdate;
        }
        
        RefreshFixedUpdatingEnabled();
    }

    /// <summary>
    /// Debug-only check of the rotated order, walking from the head with wrap-around.
    /// </summary>
    [Conditional("DEBUG")]
    private void VerifyListOrder()
    {
        double prevNextUpdateAt = double.MinValue;
        for (var i = 0; i < _onShip.Count; ++i)
        {
            ShipCrew crew = _onShip[(i + _nextCrewToUpdate) % _onShip.Count];
            if (crew.NextUpdateAt < prevNextUpdateAt) {
                throw new Exception("Invalid crew list order.");
            }
            prevNextUpdateAt = crew.NextUpdateAt;
        }
    }

    /// <summary>
    /// Advances CrewTime by one tick, then walks from the head taking every crew already due,
    /// moving each one update unit later, and records that range for FixedUpdate. Example: times
    /// [3.9, 4.2, 4.6] with head 0 and CrewTime raised to 4.3 update indices 0 and 1, which become
    /// 4.9 and 5.2, leaving head 2 and the order 4.6, 4.9, 5.2.
    /// </summary>
    private void OnPreFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        CrewTime += (float)fixedUpdater.Interval * Rules.CrewUpdatesPerSecond;

        _updateStartIndex = _nextCrewToUpdate;
        _updateEndIndex   = _updateStartIndex;
        ShipCrew crew;
        // The loop indexes _onShip unchecked; it runs only while the list is non-empty, since
        // RefreshFixedUpdatingEnabled disables the proxy otherwise.
        while ((crew = _onShip[_nextCrewToUpdate]).NextUpdateAt <= CrewTime)
        {
            ((IShipCrewMembers)crew).NextUpdateAt += 1;
            _nextCrewToUpdate = (_nextCrewToUpdate + 1) % _onShip.Count;
            ++_updateEndIndex;
        }

        // Jobs are updated on this thread before FixedUpdate's parallel movement passes.
        UpdateCrewJobs(_updateStartIndex, _updateEndIndex);
    }

    /// <summary>
    /// Processes the range OnPreFixedUpdate chose: movement in parallel, post-movement in sequence,
    /// then quads in parallel, each pass handing results on through _crewUpdateData.
    /// </summary>
    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        AutoFillCrewSources();

        // One scratch slot per crew in this tick's range.
        Util.EnsureCapacity(ref _crewUpdateData, _updateEndIndex - _updateStartIndex);

        int inclusiveStart = _updateStartIndex, exclusiveEnd = _updateEndIndex;
        // Passing this as the state argument keeps the lambdas free of captured variables.
        FastParallel.For(
            inclusiveStart, exclusiveEnd, (start, end, data) => ((ShipCrewManager)data).UpdateCrewAsync(start, end), this);

        // Runs on this thread between the two parallel passes, reading the movement results each
        // slot holds.
        UpdateCrewPostMovement(_updateStartIndex, _updateEndIndex);

        inclusiveStart = _updateStartIndex; exclusiveEnd = _updateEndIndex;
        FastParallel.For(
            inclusiveStart, exclusiveEnd, (start, end, data) => ((ShipCrewManager)data).UpdateCrewQuadsAsync(start, end), this);
    }

    /// <summary>
    /// Checks one crew source per tick; if it has free slots and its role allows it, it pulls crew
    /// from sources of lower assignment priority whose part has a path to its own, lowest priority
    /// first, until full. Example: a priority-5 source with 2 free and reachable sources at
    /// priority 1 (3 crew) and 3 (1 crew) takes both from the priority-1 source.
    /// </summary>
    private void AutoFillCrewSources()
    {
        IReadOnlyList<CrewSource> crewSources = CrewSource.GetAllOnShip(Ship).ToList();
        if (crewSources.Count == 0) {
            return;
        }
        CrewSource source = crewSources[(_nextAutoFillSource++).Wrap(crewSources.Count)];

        int remainingCapacity = source.RemainingCapacity;
        if (remainingCapacity > 0 && source.Role.AutoFillFromLower)
        {
            // Build list of other crew sources to fill this one with
            using TempList<CrewSource> others = TempList<CrewSource>.Alloc();
            int sourcePriority = source.Role.AssignmentPriority;
            foreach (CrewSource s in crewSources)
            {
                // The s.AssignedCrew.Count check may seem like a micro optimization, but it might
                // not be.  A *lot* of crew sources usually have zero crew, so this will avoid
                // unnecessary array allocations.
                if (s != source && s.AssignedCrew.Count > 0 && s.Role.AssignmentPriority < sourcePriority) {
                    others.Add(s);
                }
            }

            // Ascending order drains the least important sources first.
            others.Sort((s1, s2) => s1.Role.AssignmentPriority.CompareTo(s2.Role.AssignmentPriority));

            Part selfPart = source.Part;
            foreach (CrewSource other in others)
            {
                if (other.Part.HasPathTo(selfPart)) {
                    while (other.AssignedCrew.Count > 0 && remainingCapacity > 0)
                    {
                        // Takes the first soul each time; the loop counts on other.UnassignCrew
                        // removing it from AssignedCrew.
                        CrewSoul crew = other.AssignedCrew[0];
                        other.UnassignCrew(crew);
                        source.AssignCrew(crew);
                        --remainingCapacity;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates jobs for each crew in the range, with indices taken modulo the list size.
    /// </summary>
    private void UpdateCrewJobs(int startIndex, int endIndex)
    {
        int count = _onShip.Count;
        for (int i = startIndex; i < endIndex; ++i)
        {
            ShipCrew crew = _onShip[i % count];
            // Scrap crew are processed asynchronously, because they can be destroyed, which changes
            // the play area and resource map and would cause strange asynchronous behavior.
            if (crew.IsOnHomeShip) {
                ((ICrewSoulMembers)crew.Soul).UpdateJob(Rand);
            } else {
                // Deferred through the simulation queue with this ship's unique ID; the static
                // lambda gets the crew as its argument and uses the soul's simulation Rand instead
                // of this manager's.
                Sim.EnqueueDeterministic(Ship.UniqueID, crew, static (c) => {
                    CrewSoul soul = c.Soul;
                    ((ICrewSoulMembers)soul).UpdateJob(soul.Sim.Rand);
                });
            }
        }
    }

    // ReSharper disable once MemberCanBeMadeStatic.Local
    private void UpdateCrewAsync(int startIndex, int endIndex)
    {
        // Runs on a worker for a slice of the range: destinations for the whole slice are set
        // before any movement, and each movement step lasts one crew update in seconds, e.g. 10
        // updates per second gives dt 0.1.
        int count = _onShip.Count;

        for (int i = startIndex; i < endIndex; ++i) {
            ((IShipCrewMembers)_onShip[i % count]).UpdateDestinationAsync();
        }

        float dt = 1.0f / Rules.CrewUpdatesPerSecond;
        for (int i = startIndex; i < endIndex; ++i) {
            ((IShipCrewMembers)_onShip[i % count]).UpdateMovementAsync(dt, ref _crewUpdateData[i - _updateStartIndex]);
        }
    }

    /// <summary>
    /// Sequential pass; startIndex equals _updateStartIndex here, so i - startIndex names the same
    /// scratch slot the movement pass filled.
    /// </summary>
    private void UpdateCrewPostMovement(int startIndex, int endIndex)
    {
        int count = _onShip.Count;
        for (int i = startIndex; i < endIndex; ++i) {
            ((IShipCrewMembers)_onShip[i % count]).UpdatePostMovement(ref _crewUpdateData[i - startIndex]);
        }
    }

    /// <summary>
    /// Gives each crew the current CrewTime together with its scratch slot for the quad update.
    /// </summary>
    private void UpdateCrewQuadsAsync(int startIndex, int endIndex)
    {
        int count = _onShip.Count;
        for (int i = startIndex; i < endIndex; ++i) {
            ((IShipCrewMembers)_onShip[i % count]).UpdateQuadsAsync(CrewTime, ref _crewUpdateData[i - _updateStartIndex]);
        }
    }

    /// <summary>
    /// Makes the grid cover rect. The first call creates it with EXTEND_EDGE_BY cells of margin on
    /// each side; later calls grow it only if rect sticks out, copying old cells to their shifted
    /// position. Example: rect from (0,0) to (10,4) first gives a 20 by 14 grid with offset (5,5),
    /// so cell (0,0) sits at index (5,5).
    /// </summary>
    [MemberNotNull(nameof(_cellsToCrews))]
    private void EnlargeToFit(IntRect rect)
    {
        if (_cellsToCrews == null)
        {
            IntRect r = IntRect.FromEdges(
                rect.Left - EXTEND_EDGE_BY, rect.Top - EXTEND_EDGE_BY,
                rect.Right + EXTEND_EDGE_BY, rect.Bottom + EXTEND_EDGE_BY);

            _cellsToCrews       = new Fast2DArray<TempList<ShipCrew>>(r.Width, r.Height);
            _cellsToCrewsOffset = -r.Location;
        } else {
            // Rebuilds the covered rectangle in cell coordinates from the offset and grid size.
            IntRect curRect = new IntRect(
                -_cellsToCrewsOffset.X, -_cellsToCrewsOffset.Y, _cellsToCrews.Width, _cellsToCrews.Height);
            if (!curRect.Contains(rect))
            {
                IntRect newRect = ExtendRect(curRect, rect);
                // Old index (x, y) lands at (x + deltaX, y + deltaY); e.g. a left edge moving from
                // -5 to -13 gives deltaX 8.
                int deltaX      = curRect.X - newRect.X;
                int deltaY      = curRect.Y - newRect.Y;
                var newArray    = new Fast2DArray<TempList<ShipCrew>>(newRect.Width, newRect.Height);
                for (int y = 0; y < curRect.Height; ++y)
                {
                    int newY = y + deltaY;
                    for (int x = 0; x < curRect.Width; ++x)
                    {
                        int newX          = x + deltaX;
                        newArray[newX, newY] = _cellsToCrews[x, y];
                    }
                }

                _cellsToCrews       = newArray;
                _cellsToCrewsOffset = -newRect.Location;
            }
        }
    }

    /// <summary>
    /// Pushes out only the edges that newRect overflows, each with the margin, leaving the other
    /// edges in place.
    /// </summary>
    private static IntRect ExtendRect(IntRect curRect, IntRect newRect)
    {
        if (newRect.Left < curRect.Left) {
            curRect.Left = newRect.Left - EXTEND_EDGE_BY;
        }
        if (newRect.Top < curRect.Top) {
            curRect.Top = newRect.Top - EXTEND_EDGE_BY;
        }
        if (newRect.Right > curRect.Right) {
            curRect.Right = newRect.Right + EXTEND_EDGE_BY;
        }
        if (newRect.Bottom > curRect.Bottom) {
            curRect.Bottom = newRect.Bottom + EXTEND_EDGE_BY;
        }
        return curRect;
    }

    private void GetCrewSpawnLocRot(CrewSource source, out Vector2 loc, out Direction rot)
    {
        loc = source.GetIdleLocation();
        rot = Rand.Direction();
    }

    /// <summary>
    /// Enables this component and its proxy together, only while crew are aboard.
    /// </summary>
    private void RefreshFixedUpdatingEnabled()
    {
        // Update even if no crew assigned
        bool enabled         = _onShip.Count > 0;
        FixedUpdatingEnabled = enabled;
        _onPreFixedUpdateProxy.FixedUpdatingEnabled = enabled;
    }

    /// <summary>
    /// CrewSoul members the manager sets or calls, reached here through explicit interface casts.
    /// </summary>
    public interface ICrewSoulMembers
    {
        Ship? HomeShip { get; set; }
        void UpdateJob(Rand rand);
    }


    /// <summary>
    /// ShipCrew members the manager drives: its Ship and schedule time, plus the update stages
    /// FixedUpdate calls in order: destination, movement, post-movement and quads.
    /// </summary>
    public interface IShipCrewMembers
    {
        Ship? Ship { set; }
        double NextUpdateAt { get; set; }

        void UpdateDestinationAsync();
        void UpdateMovementAsync(float dt, ref ShipCrew.CrewUpdateData updateData);
        void UpdatePostMovement(ref ShipCrew.CrewUpdateData updateData);
        void UpdateQuadsAsync(double curCrewTime, ref ShipCrew.CrewUpdateData updateData);
    }
}
