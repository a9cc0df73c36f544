/*
 * Groups a ship's walkable part rectangles into contiguous path sets that crew and supply searches
 * walk over. Part and door events queue the affected rectangles and raise a dirty flag. On the
 * next fixed update, UpdateContiguity places each queued rectangle into a neighbouring set or a
 * new one, merging small neighbours and linking larger ones. It then flood-fills the adjacency
 * graph to give each connected group its own contiguity number. Removals tear sets down at once,
 * while additions only become visible to the SearchXFrom overloads after the next update; those
 * overloads all funnel into one breadth-first walk that tags results with hop counts.
 */
using System.Collections;
using Garvetix.Data;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ammo;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Ships.Crew.Pathing;

internal class PathContiguityManager : ShipComponent, IEnumerable<ContiguousPathSet>
{
    /// <summary>
    /// Size limit, in cells, for set bounds. Touching sets merge only when their combined bounds
    /// fit within 10 by 10, and a set already this wide or tall accepts a rectangle only if it lies
    /// inside that span. Example: bounds 4×3 at x=0 and 5×3 at x=4 combine to 9×3 and merge, while
    /// a 7-wide neighbour would give 11 and is only linked.
    /// </summary>
    public const int IDEAL_SET_WIDTH_HEIGHT = 10;

    public int SetCount => _contiguitySets.Count;

    /// <summary>
    /// Mutators of ContiguousPathSet that the manager calls through casts to this interface to
    /// change set membership, adjacency and numbering.
    /// </summary>
    public interface IContiguousPathSetMembers
    {
        void AddSubPart(Part part, IntRect subRect);
        void ClearSubParts();
        void AddAdjacentSet(ContiguousPathSet set);
        void RemoveAdjacentSet(ContiguousPathSet set);
        void SetContiguityNumber(int num);
    }

    /// <summary>
    /// Lets the manager register and unregister (set, sub-rectangle) pairs on a part, kept in step
    /// with the set's own sub-part list.
    /// </summary>
    public interface IPartMembers
    {
        void AddContiguousPathSet(ContiguousPathSet set, IntRect subPart);
        void RemoveContiguousPathSet(ContiguousPathSet set, IntRect subPart);
    }

    /// <summary>
    /// Rectangles waiting to be placed into a set. The hash set keeps each (part, rect) pair once
    /// however many events queue it, and it is emptied after each placement pass.
    /// </summary>
    private readonly HashSet<(Part part, IntRect subPart)> _subPartsNeedingSets = [];
    private readonly HashSet<ContiguousPathSet> _contiguitySets = [];
    /// <summary>
    /// Dirty flag raised by the event handlers and cleared at the start of UpdateContiguity, so
    /// ticks with no changes cost one check.
    /// </summary>
    private bool _checkContiguity;
    /// <summary>
    /// Shared by all passes and never reset. Each connected group found takes the next value, so a
    /// number used in one pass is not reused in the next. New sets carry the latest value until the
    /// next pass renumbers them.
    /// </summary>
    private int _contiguityNum = int.MinValue;

    public PathContiguityManager(Ship ship)
    {
        FixedUpdateBucket = FixedUpdateBuckets.PathContiguityManager;
        ship.Parts.PartAdded += OnPartAdded;
        ship.Parts.PartRemoving += OnPartRemoving;
        // Adding and removing a door both rebuild the two parts beside it the same way.
        ship.Doors.DoorAdded += OnDoorModified;
        ship.Doors.DoorRemoved += OnDoorModified;
    }

    public void UpdateContiguity()
    {
        if (!_checkContiguity)
        {
            return;
        }

        _checkContiguity = false;
        // Pending rectangles are placed first so the flood fill below sees the finished set graph.
        ProcessPartsNeedingSets();

        using var marked = TempHashSet<ContiguousPathSet>.Alloc();
        using var queued = TempQueue<ContiguousPathSet>.Alloc();

        foreach (var set in _contiguitySets)
        {
            marked.Add(set);
        }
        // Each outer round handles one connected group: take any unreached set, give the group a
        // fresh number and spread it along adjacency links.
        while (marked.Count > 0)
        {
            _contiguityNum++;
            queued.Enqueue(marked.First());

            while (queued.Count > 0)
            {
                var cur = queued.Dequeue();
                // A set can be queued several times through different neighbours. One already
                // carrying the current number was reached in this round and is skipped, which also
                // stops the walk at cycles. Example: with links A-B, B-C and A-C, C is queued
                // twice, and the second dequeue finds it already numbered.
                if (cur.ContiguityNumber != _contiguityNum)
                {
                    marked.Remove(cur);
                    ((IContiguousPathSetMembers)cur).SetContiguityNumber(_contiguityNum);

                    foreach (var set in cur.AdjacentSets)
                    {
                        queued.Enqueue(set);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Enumerates the live set collection, so iterating it across a call that adds, removes or
    /// merges sets makes the HashSet enumerator throw.
    /// </summary>
    public IEnumerator<ContiguousPathSet> GetEnumerator() => _contiguitySets.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Searches from all of the part's sets, not only the one covering the cell; an empty cell
    /// gives an empty result.
    /// </summary>
    public IEnumerable<(ShipCrew crew, int iters)> SearchCrewFrom(IntVector2 searchOrigin)
    {
        var part = Ship.Parts[searchOrigin];
        return part is null ? Enumerable.Empty<(ShipCrew, int)>() : SearchCrewFrom(part);
    }
    /// <summary>
    /// A part with no sets, such as one with zero crew speed factor, yields nothing instead of
    /// reaching the list overload, which throws on an empty origin list.
    /// </summary>
    public IEnumerable<(ShipCrew crew, int iters)> SearchCrewFrom(Part searchOrigin, IntRect? fromRect = null)
    {
        ArgumentNullException.ThrowIfNull(searchOrigin);
        return searchOrigin.ContiguousPathSets.Count == 0
            ? Enumerable.Empty<(ShipCrew, int)>()
            : SearchCrewFrom(searchOrigin.ContiguousPathSets, fromRect);
    }

    /// <summary>
    /// Crew come out set by set in breadth-first order, each tagged with its set's hop count, so
    /// crew in nearer sets come first.
    /// </summary>
    public IEnumerable<(ShipCrew crew, int iters)> SearchCrewFrom(ContiguousPathSet searchOrigin)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigin))
        {
            foreach (var crew in set.CrewPresent)
            {
                yield return (crew, iters);
            }
        }
    }

    public IEnumerable<(ShipCrew crew, int iters)> SearchCrewFrom(IList<(ContiguousPathSet set, IntRect rect)> searchOrigins, IntRect? fromRect = null)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigins, fromRect))
        {
            foreach (var crew in set.CrewPresent)
            {
                yield return (crew, iters);
            }
        }
    }

    public IEnumerable<(BaseAmmoStorage ammoSupplier, int iters)> SearchAmmoSuppliersOfTypeFrom(ID<AmmoRules> ammoType, IntVector2 searchOrigin)
    {
        var part = Ship.Parts[searchOrigin];
        return part is null ? Enumerable.Empty<(BaseAmmoStorage, int)>() : SearchAmmoSuppliersOfTypeFrom(ammoType, part);
    }
    public IEnumerable<(BaseAmmoStorage ammoSupplier, int iters)> SearchAmmoSuppliersOfTypeFrom(ID<AmmoRules> ammoType, Part searchOrigin, IntRect? fromRect = null)
    {
        ArgumentNullException.ThrowIfNull(searchOrigin);
        return searchOrigin.ContiguousPathSets.Count == 0
            ? Enumerable.Empty<(BaseAmmoStorage, int)>()
            : SearchAmmoSuppliersOfTypeFrom(ammoType, searchOrigin.ContiguousPathSets, fromRect);
    }

    public IEnumerable<(BaseAmmoStorage ammoSupplier, int iters)> SearchAmmoSuppliersOfTypeFrom(ID<AmmoRules> ammoType, ContiguousPathSet searchOrigin)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigin))
        {
            // Only suppliers of the requested ammo type in each reached set are returned, in
            // breadth-first order with that set's hop count.
            foreach (var crew in BaseAmmoStorage.GetAllSuppliersOfTypeInSet(ammoType, set))
            {
                yield return (crew, iters);
            }
        }
    }

    public IEnumerable<(BaseAmmoStorage ammoSupplier, int iters)> SearchAmmoSuppliersOfTypeFrom(ID<AmmoRules> ammoType, IList<(ContiguousPathSet set, IntRect rect)> searchOrigins, IntRect? fromRect = null)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigins, fromRect))
        {
            foreach (var crew in BaseAmmoStorage.GetAllSuppliersOfTypeInSet(ammoType, set))
            {
                yield return (crew, iters);
            }
        }
    }

    public IEnumerable<(Part part, int iters)> SearchPartsFrom(IntVector2 searchOrigin)
    {
        var part = Ship.Parts[searchOrigin];
        return part is null ? Enumerable.Empty<(Part, int)>() : SearchPartsFrom(part);
    }
    public IEnumerable<(Part part, int iters)> SearchPartsFrom(Part searchOrigin, IntRect? fromRect = null)
    {
        ArgumentNullException.ThrowIfNull(searchOrigin);
        return searchOrigin.ContiguousPathSets.Count == 0
            ? Enumerable.Empty<(Part, int)>()
            : SearchPartsFrom(searchOrigin.ContiguousPathSets, fromRect);
    }

    public IEnumerable<(Part part, int iters)> SearchPartsFrom(ContiguousPathSet searchOrigin)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigin))
        {
            // A part is returned once per rectangle it has in the set, so a part split into cell
            // rectangles can appear several times.
            foreach (var (part, _) in set)
            {
                yield return (part, iters);
            }
        }
    }

    public IEnumerable<(Part part, int iters)> SearchPartsFrom(IList<(ContiguousPathSet set, IntRect rect)> searchOrigins, IntRect? fromRect = null)
    {
        foreach (var (set, iters) in SearchSetsFrom(searchOrigins, fromRect))
        {
            foreach (var (part, _) in set)
            {
                yield return (part, iters);
            }
        }
    }

    /// <summary>
    /// Unlike the other cell overloads, this one starts only from the set whose rectangle contains
    /// the cell, and returns nothing if none does.
    /// </summary>
    public IEnumerable<(ContiguousPathSet set, int iters)> SearchSetsFrom(IntVector2 searchOrigin)
    {
        var part = Ship.Parts[searchOrigin];
        if (part is null)
        {
            return Enumerable.Empty<(ContiguousPathSet, int)>();
        }

        for (int i = 0; i < part.ContiguousPathSets.Count; i++)
        {
            var (set, rect) = part.ContiguousPathSets[i];
            if (rect.Contains(searchOrigin))
            {
                return SearchSetsFrom(set);
            }
        }
        return Enumerable.Empty<(ContiguousPathSet, int)>();
    }

    public IEnumerable<(ContiguousPathSet set, int iters)> SearchSetsFrom(Part searchOrigin, IntRect? fromRect = null)
    {
        ArgumentNullException.ThrowIfNull(searchOrigin);
        return searchOrigin.ContiguousPathSets.Count == 0
            ? Enumerable.Empty<(ContiguousPathSet, int)>()
            : SearchSetsFrom(searchOrigin.ContiguousPathSets, fromRect);
    }

    /// <summary>
    /// Runs a BFS over contiguous path sets starting at <paramref name="searchOrigin"/>. The search ends when all adjacent
    /// sets that have been reached have been exhausted. The source set is included.
    /// </summary>
    public IEnumerable<(ContiguousPathSet set, int iters)> SearchSetsFrom(ContiguousPathSet searchOrigin)
    {
        ArgumentNullException.ThrowIfNull(searchOrigin);

        // The yield-based search below reads origins only when it is enumerated, so origins is a
        // plain list that lives as long as the search does.
        var origins = new List<(ContiguousPathSet set, IntRect rect)>();
        origins.Add((searchOrigin, default));
        return SearchSetsFrom(origins);
    }
    /// <summary>
    /// Runs a breadth-first search over contiguous path sets from one or more parts.<br></br>
    /// You can provide a path sub part and limit the search to only paths sets accessible from that part, or provide a rect
    /// to indicate paths that touch the search origin rather than the part in total.
    /// </summary>
    public IEnumerable<(ContiguousPathSet set, int iters)> SearchSetsFrom(IList<(ContiguousPathSet set, IntRect rect)> searchOrigins, IntRect? fromRect = null)
    {
        // Because this is an iterator, these checks run on the first MoveNext, not when the method
        // is called.
        ArgumentNullException.ThrowIfNull(searchOrigins);
        if (searchOrigins.Count == 0)
        {
            throw new ArgumentException("Must specify at least one search origin.", nameof(searchOrigins));
        }

        // The pooled set and queue live while the caller enumerates and are released when
        // enumeration ends or the enumerator is disposed.
        using var visited = TempHashSet<ContiguousPathSet>.Alloc();
        using var queue = TempQueue<(ContiguousPathSet set, int iters)>.Alloc();
        for (int i = 0; i < searchOrigins.Count; i++)
        {
            var (set, rect) = searchOrigins[i];
            // With fromRect, only origins whose rectangle intersects it start the search, and if
            // none do, nothing is yielded.
            if (fromRect is { } fr && !fr.IntersectsWith(rect))
            {
                continue;
            }

            // An origin listed twice is queued and yielded once per entry, since the visited check
            // below applies only to neighbours.
            visited.Add(set);
            queue.Enqueue((set, 0));
        }

        while (queue.Count > 0)
        {
            var (set1, iters1) = queue.Dequeue();

            // iters is the hop count from the nearest origin: origins are 0, their new neighbours
            // 1, and so on. Sets are marked visited when queued, so each neighbour enters the
            // queue once.
            yield return (set1, iters1);
            foreach (var adjSet in set1.AdjacentSets)
            {
                if (!visited.Contains(adjSet))
                {
                    visited.Add(adjSet);
                    queue.Enqueue((adjSet, iters1 + 1));
                }
            }
        }
    }

    private void OnPartAdded(Part part)
    {
        // Parts with zero crew speed factor never get sets.
        if (!part.Rules.CrewSpeedFactor.IsNonZero)
        {
            return;
        }

        using var parts = TempList<IntRect>.Alloc();
        GetSubParts(part, parts);
        for (int i = 0; i < parts.Count; i++)
        {
            // Placement waits for the next UpdateContiguity, and until then the part has no sets
            // for searches to reach.
            _subPartsNeedingSets.Add((part, parts[i]));
        }

        _checkContiguity = true;
    }

    private void OnPartRemoving(Part part)
    {
        if (part.ContiguousPathSets.Count > 0)
        {
            // The pairs are copied first because RemoveContiguousPathSet edits the part's own list
            // while the loops run.
            using var allSets = TempList<ContiguousPathSet>.Alloc();
            foreach (var (set, _) in part.ContiguousPathSets)
            {
                allSets.Add(set);
            }
            foreach (var set in allSets)
            {
                // Each member of a torn-down set loses its registration. Members from other parts
                // are requeued for re-placement on the next update, but the removed part's
                // rectangles are not.
                foreach (var (subPart, iter) in set)
                {
                    ((IPartMembers)subPart).RemoveContiguousPathSet(set, iter);
                    if (subPart != part)
                    {
                        _subPartsNeedingSets.Add((subPart, iter));
                    }
                }
                // Neighbours drop their link to the set before it leaves the manager and is
                // emptied.
                foreach (var adj in set.AdjacentSets)
                {
                    ((IContiguousPathSetMembers)adj).RemoveAdjacentSet(set);
                }

                _contiguitySets.Remove(set);
                ((IContiguousPathSetMembers)set).ClearSubParts();
            }
            _checkContiguity = true;
        }

        // Drops this part's own pending rectangles, recomputed as when they were queued, so a part
        // removed before the next update never gets a set.
        using var parts = TempList<IntRect>.Alloc();
        GetSubParts(part, parts);
        for (int i = 0; i < parts.Count; i++)
        {
            _subPartsNeedingSets.Remove((part, parts[i]));
        }
    }

    private static void GetSubParts(Part part, List<IntRect> subParts)
    {
        // Parts with non-contiguous pathing become one 1×1 rectangle per cell not travel-blocked,
        // and other parts become one rectangle. Example: a 3×2 such part with one blocked cell
        // yields 5 rectangles.
        if (part.Rules.HasNonContiguousPathing)
        {
            var rect = part.PhysicalRect;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    var cell = new IntVector2(x, y);
                    if (!part.IsTravelBlocked(cell, TravelDirection.None))
                    {
                        subParts.Add(new IntRect(cell, IntVector2.One));
                    }
                }
            }
        }
        else
        {
            subParts.Add(part.PhysicalRect);
        }
    }

    private void OnDoorModified(Door door)
    {
        var part1 = Ship.Parts[door.Location.Cell, PartRectType.Normal];
        var part2 = Ship.Parts[door.Location.OppositeCell, PartRectType.Normal];

        // Both removals run before either addition. OnPartRemoving drops a part's pending
        // rectangles, so running it after an addition, as when both cells lie in one part, would
        // discard what that addition queued.
        if (part1 is not null)
        {
            OnPartRemoving(part1);
        }
        if (part2 is not null)
        {
            OnPartRemoving(part2);
        }
        if (part1 is not null)
        {
            OnPartAdded(part1);
        }
        if (part2 is not null)
        {
            OnPartAdded(part2);
        }
    }

    protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
    {
        // Runs every fixed tick but returns at once unless the dirty flag is set.
        UpdateContiguity();
    }

    private void ProcessPartsNeedingSets()
    {
        if (_subPartsNeedingSets.Count == 0)
        {
            return;
        }

        // Rectangles are placed one at a time in hash-set order, and each placement sees sets made
        // or grown earlier in the same pass.
        foreach (var (part, subPart) in _subPartsNeedingSets)
        {
            using var adjacentSets = TempHashSet<ContiguousPathSet>.Alloc();
            foreach (var adjCell in subPart.GetAdjacentCells(AdjacencyFlags.Sides))
            {
                // Points from the neighbour cell back to the rectangle: X below Left gives Right,
                // X at or past Right gives Left, Y below Top gives Down, and any other side cell
                // gives Up.
                TravelDirection GetTravelDirection()
                {
                    if (adjCell.X < subPart.Left)
                    {
                        return TravelDirection.Right;
                    }

                    if (adjCell.X >= subPart.Right)
                    {
                        return TravelDirection.Left;
                    }

                    if (adjCell.Y < subPart.Top)
                    {
                        return TravelDirection.Down;
                    }

                    return TravelDirection.Up;
                }

                var adjPart = Ship.Parts[adjCell];
                // A neighbour is skipped when no part is there, the part is walled off from it, or
                // that cell blocks travel in the direction toward the rectangle.
                if (adjPart is null || part.IsWalledAgainst(adjPart, adjCell) || adjPart.IsTravelBlocked(adjCell, GetTravelDirection()))
                {
                    continue;
                }

                // A non-contiguous part holds several rectangles, so only the set whose rectangle
                // covers this cell counts.
                foreach (var (adjPartSet, rect) in adjPart.ContiguousPathSets)
                {
                    if (rect.Contains(adjCell))
                    {
                        adjacentSets.Add(adjPartSet);
                    }
                }
            }

            ContiguousPathSet? set;
            using (var enumerator = adjacentSets.GetEnumerator())
            {
                set = null;
                while (enumerator.MoveNext())
                {
                    var adjSet = enumerator.Current;
                    var adjBounds = adjSet.Bounds;
                    // A neighbour already at the ideal width or height is passed over if the
                    // rectangle would stick out beyond it on that axis.
                    if (adjBounds.Width >= IDEAL_SET_WIDTH_HEIGHT && (subPart.Left < adjBounds.Left || subPart.Right > adjBounds.Right))
                    {
                        continue;
                    }

                    if (adjBounds.Height >= IDEAL_SET_WIDTH_HEIGHT && (subPart.Top < adjBounds.Top || subPart.Bottom > adjBounds.Bottom))
                    {
                        continue;
                    }

                    // Among acceptable neighbours the one with the fewest sub-parts is joined; on
                    // a tie the first one found is kept.
                    if (set is null || adjSet.Count < set.Count)
                    {
                        set = adjSet;
                    }
                }
            }
            if (set is null)
            {
                // With no acceptable neighbour, a new set starts from this rectangle with the
                // current contiguity number until the next flood fill renumbers it.
                set = new(_contiguityNum, part, subPart);
                _contiguitySets.Add(set);
                ((IPartMembers)part).AddContiguousPathSet(set, subPart);
            }
            else
            {
                ((IContiguousPathSetMembers)set).AddSubPart(part, subPart);
                // The check keeps the same pair from being registered twice on the part.
                if (!part.ContiguousPathSets.Contains((set, subPart)))
                {
                    ((IPartMembers)part).AddContiguousPathSet(set, subPart);
                }
            }

            foreach (var adjSet in adjacentSets)
            {
                if (adjSet == set)
                {
                    continue;
                }

                // Example: chosen bounds 3×3 and a neighbour 6×4 lying side by side give 9×4,
                // which merges; if the result is wider or taller than 10, the two are linked both
                // ways instead.
                var bounds = IntRect.BoundRects(set.Bounds, adjSet.Bounds);
                if (bounds.Width <= IDEAL_SET_WIDTH_HEIGHT && bounds.Height <= IDEAL_SET_WIDTH_HEIGHT)
                {
                    CombineSets(set, adjSet);
                }
                else
                {
                    ((IContiguousPathSetMembers)adjSet).AddAdjacentSet(set);
                    ((IContiguousPathSetMembers)set).AddAdjacentSet(adjSet);
                }
            }
        }
        // Cleared only after the loop, since the loop enumerates it.
        _subPartsNeedingSets.Clear();
    }

    /// <summary>
    /// Moves all of set2's rectangles into set1 and retires set2, updating member parts and
    /// neighbours so none of them still refers to set2.
    /// </summary>
    private void CombineSets(ContiguousPathSet set1, ContiguousPathSet set2)
    {
        // Each part is re-pointed from set2 to set1 for the same rectangle before set2 is emptied.
        foreach (var (set2Part, set2Iter) in set2)
        {
            ((IContiguousPathSetMembers)set1).AddSubPart(set2Part, set2Iter);
            ((IPartMembers)set2Part).RemoveContiguousPathSet(set2, set2Iter);
            ((IPartMembers)set2Part).AddContiguousPathSet(set1, set2Iter);
        }
        ((IContiguousPathSetMembers)set2).ClearSubParts();

        foreach (var set2Adj in set2.AdjacentSets)
        {
            // set1 is not linked to itself when it was set2's neighbour. Every neighbour, set1
            // included, then drops its link to set2.
            if (set2Adj != set1)
            {
                ((IContiguousPathSetMembers)set1).AddAdjacentSet(set2Adj);
                ((IContiguousPathSetMembers)set2Adj).AddAdjacentSet(set1);
            }
            ((IContiguousPathSetMembers)set2Adj).RemoveAdjacentSet(set2);
        }

        // Once out of the manager, set2 gets no contiguity number in later passes.
        _contiguitySets.Remove(set2);
    }
}
