/*
 * Groups a ship's parts into sets of connected parts and works out which sets are joined to the
 * main body. Add and remove events from the parts manager only queue work and raise a dirty flag.
 * UpdateContiguity then places queued parts into sets and walks the set adjacency graph to number
 * each connected group. It then marks sets contiguous when their group is the chosen origin group.
 * Sets grow only while they stay near 10 by 10 cells. Removing a part dissolves only its own set,
 * and that set's other parts are queued to be placed again. The search methods walk the same
 * adjacency links breadth-first.
 */
using Garvetix.Ships.Parts;
using Garvetix.Data;
using Halfling.Pooling;
using Halfling.Utilities;
using Halfling.Geometry;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts {
  abstract partial class CommonBaseContiguityManager<TPart> : ShipComponent, IEnumerable<ContiguousPartsSet<TPart>> where TPart : CommonBasePart {
    /// <summary>
    /// Size limits, in cells, that a set's bounds may reach before a part must fit inside them to
    /// join it, and that two sets' combined bounds must stay within for them to merge.
    /// </summary>
    private const int IDEAL_SET_WIDTH = 10;
    private const int IDEAL_SET_HEIGHT = 10;

    private readonly CommonBasePartsManager<TPart> _partsManager;

    /// <summary>
    /// Parts that have no set yet; they are filled in by ProcessPartsNeedingSets at the next
    /// UpdateContiguity.
    /// </summary>
    private readonly List<TPart> _partsNeedingSets = new List<TPart>();

    private readonly List<ContiguousPartsSet<TPart>> _contiguitySets = new List<ContiguousPartsSet<TPart>>();
    private readonly Dictionary<TPart, ContiguousPartsSet<TPart>> _setsByPart = new Dictionary<TPart, ContiguousPartsSet<TPart>>();

    /// <summary>
    /// Dirty flag raised by every add or remove; while it is false, UpdateContiguity returns at
    /// once and keeps the last numbers.
    /// </summary>
    private bool _checkContiguity = false;

    public bool IsContiguous { get; private set; } = true;

    public int SetCount => _contiguitySets.Count;

    /// <summary>
    /// Reflects the numbering from the last UpdateContiguity: yields the parts of every set outside
    /// the origin group.
    /// </summary>
    public IEnumerable<TPart> DiscontiguousParts {
      get {
        foreach (var set in _contiguitySets) {
          if (set.ContiguityNumber == OriginContiguityNumber) {
            continue;
          }
          foreach (var part in set) {
            yield return part;
          }
        }
      }
    }

    /// <summary>
    /// The contiguity number of the contiguous set that is closest to origin of the ship
    /// or 0 if the ship is contiguous.
    /// </summary>
    public int OriginContiguityNumber { get; private set; }

    protected CommonBaseContiguityManager(CommonBasePartsManager<TPart> partsManager) {
      if (partsManager == null) {
        throw new System.ArgumentNullException(nameof(partsManager));
      }
      _partsManager = partsManager;
      _partsManager.PartAdded += OnPartAdded;
      _partsManager.PartRemoving += OnPartRemoving;
    }

    public ContiguousPartsSet<TPart> GetSet(TPart part) {
      if (part == null) {
        throw new System.ArgumentNullException(nameof(part));
      }
      _setsByPart.TryGetValue(part, out var set);
      return set;
    }

    public IEnumerable<ContiguousPartsSet<TPart>> GetAllSets() {
      foreach (var set in _contiguitySets) {
        yield return set;
      }
    }

    /// <summary>
    /// A part with no set yet, or whose set's IsContiguous is null, counts as contiguous.
    /// </summary>
    public bool IsPartContiguous(TPart part) =>
      _setsByPart.TryGetValue(part, out var set) ? set.IsContiguous ?? true : true;

    public void UpdateContiguity() {
      if (!_checkContiguity) {
        // Nothing to do
        // Can still use the cache for contiguity numbers because the source parts and
        // connections have not changed since the last time sets were found
        return;
      }
      _checkContiguity = false;

      // Pending parts must be in sets before the walk, or they would get no contiguity number.
      ProcessPartsNeedingSets();

      IsContiguous = true;

      // Pooled collections returned on dispose: toEnqueue seeds a walk from every set, toTest is
      // the frontier of one walk, and tested holds the sets already numbered.
      using (var toEnqueue = TempQueue<ContiguousPartsSet<TPart>>.Alloc())
      using (var toTest = TempQueue<ContiguousPartsSet<TPart>>.Alloc())
      using (var tested = TempHashSet<ContiguousPartsSet<TPart>>.Alloc()) {
        foreach (var set in _contiguitySets) {
          toEnqueue.Enqueue(set);
        }
        // Each pass of this loop numbers one connected group, so groups get consecutive numbers
        // from 0; cn only advances on passes that do not break.
        for (int cn = 0; toEnqueue.Count > 0; cn++) {
          var set = toEnqueue.Dequeue();
          // Skips seeds already reached by an earlier group's walk; a null set is not in the hash
          // set, which ends this loop.
          while (tested.Contains(set)) {
            set = toEnqueue.Count > 0 ? toEnqueue.Dequeue() : null;
          }
          if (set == null) {
            // All remaining sets have already been tested
            break;
          }
          toTest.Enqueue(set);

          // A second group means some sets are not connected to the first.
          if (cn > 0) {
            IsContiguous = false;
            // Technically we don't have to continue doing this since we only need the
            // contiguity number that contains the origin but we would need another
            // branched internal while loop to continue enqueuing all adjacent sets and we
            // need to know the total size for each contiguity number anyway, so for
            // performance it's about the same
          }

          while (toTest.Count > 0) {
            var testing = toTest.Dequeue();
            // Add returns false for a set reached twice, so each set is numbered and expanded
            // once.
            if (tested.Add(testing)) {
              ((IContiguousPartsSetMembers) testing).SetContiguityNumber(cn);
              foreach (ContiguousPartsSet<TPart> adj in testing.AdjacentSets) {
                var a = adj;
                toTest.Enqueue(a);
              }
            }
          }
        }

        if (!IsContiguous) {
          bool contOriginFound = false;
          // Maps each group number to its summed TotalArea and whether any of its sets has the
          // contiguity origin.
          using (var sizes = TempDictionary<int, (int size, bool hco)>.Alloc()) {
            foreach (var set in _contiguitySets) {
              sizes.TryGetValue(set.ContiguityNumber, out var size);
              size.size += set.TotalArea;
              if (set.HasContiguityOrigin) {
                size.hco = true;
                contOriginFound = true;
              }
              sizes[set.ContiguityNumber] = size;
            }
            int largestContiguityNum = -1;
            int largesetContiguityTotalSize = int.MinValue;
            foreach (var (contiguityNum, (size, hco)) in sizes) {
              // When any group holds the origin, only such groups may be chosen; otherwise every
              // group competes on size.
              if (contOriginFound && !hco) {
                continue;
              }
              // The largest area wins, and ties go to the lower number. For example, groups 0 and
              // 1 with areas 12 and 30 and no origin give 1; if a set of group 0 has the origin, 0
              // is chosen.
              if (size > largesetContiguityTotalSize ||
                  (size == largesetContiguityTotalSize && contiguityNum < largestContiguityNum)) {
                largestContiguityNum = contiguityNum;
                largesetContiguityTotalSize = size;
              }
            }
            OriginContiguityNumber = largestContiguityNum;
          }
        } else {
          OriginContiguityNumber = 0;
        }

        // Every set was numbered above, so each gets a definite flag here.
        for (int i = 0; i < _contiguitySets.Count; i++) {
          var set = _contiguitySets[i];
          ((IContiguousPartsSetMembers) set).SetIsContiguous(set.ContiguityNumber == OriginContiguityNumber, _partsManager);
        }
      }
    }

    #region IEnumerable

    public IEnumerator<ContiguousPartsSet<TPart>> GetEnumerator() => _contiguitySets.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #endregion IEnumerable

    #region SearchPartsFrom

    public IEnumerable<TPart> SearchPartsFrom(IntVector2 searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      // Finds the part whose physical rect covers the cell; an empty cell gives an empty result.
      var origin = _partsManager[searchOrigin, PartRectType.Physical];
      if (origin == null) {
        return Enumerable.Empty<TPart>();
      }
      return SearchPartsFrom(origin, maxSearchIterations);
    }

    public IEnumerable<TPart> SearchPartsFrom(TPart searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      if (searchOrigin == null) {
        throw new System.ArgumentNullException(nameof(searchOrigin));
      }

      // Parts added or whose set was dissolved since the last UpdateContiguity have no set, so the
      // search yields nothing for them.
      if (!_setsByPart.TryGetValue(searchOrigin, out var startingSet)) {
        return Enumerable.Empty<TPart>();
      }
      return SearchPartsFrom(startingSet, maxSearchIterations);
    }

    public IEnumerable<TPart> SearchPartsFrom(ContiguousPartsSet<TPart> searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      foreach (var set in SearchSetsFrom(searchOrigin, maxSearchIterations)) {
        foreach (var part in set) {
          yield return part;
        }
      }
    }

    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(IntVector2 searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      var origin = _partsManager[searchOrigin, PartRectType.Physical];
      if (origin == null) {
        return Enumerable.Empty<ContiguousPartsSet<TPart>>();
      }
      return SearchSetsFrom(origin, maxSearchIterations);
    }

    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(TPart searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      if (searchOrigin == null) {
        throw new System.ArgumentNullException(nameof(searchOrigin));
      }

      if (!_setsByPart.TryGetValue(searchOrigin, out var startingSet)) {
        return Enumerable.Empty<ContiguousPartsSet<TPart>>();
      }
      return SearchSetsFrom(startingSet, maxSearchIterations);
    }

    /// <summary>
    /// Lazy breadth-first walk over AdjacentSets. The hash set marks sets when they are queued, so
    /// each reachable set is yielded once, starting with the origin.
    /// </summary>
    public IEnumerable<ContiguousPartsSet<TPart>> SearchSetsFrom(ContiguousPartsSet<TPart> searchOrigin,
      int maxSearchIterations = int.MaxValue) {

      if (searchOrigin == null) {
        throw new System.ArgumentNullException(nameof(searchOrigin));
      }

      var tempSetsHash = new HashSet<ContiguousPartsSet<TPart>>();
      tempSetsHash.Add(searchOrigin);
      var tempSetsQueue = new Queue<ContiguousPartsSet<TPart>>();
      tempSetsQueue.Enqueue(searchOrigin);
      while (tempSetsQueue.Count > 0) {
        var set = tempSetsQueue.Dequeue();
        yield return set;
        foreach (var adjacentSet in set.AdjacentSets) {
          if (!tempSetsHash.Contains(adjacentSet)) {
            tempSetsHash.Add(adjacentSet);
            tempSetsQueue.Enqueue(adjacentSet);
          }
        }
      }
    }

    #endregion SearchPartsFrom

    private void OnPartAdded(TPart part) {
      _partsNeedingSets.Add(part);
      _checkContiguity = true;
    }

    /// <summary>
    /// A removal may split its set, so the whole set is dissolved. Its other parts are re-queued,
    /// neighbours drop their links to it, and it leaves the list before its parts are cleared.
    /// </summary>
    private void OnPartRemoving(TPart part) {
      if (_setsByPart.TryGetValue(part, out var set)) {
        foreach (var setPart in set) {
          _setsByPart.Remove(setPart);
          if (setPart != part) {
            _partsNeedingSets.Add(setPart);
          }
        }
        foreach (var adjacentSet in set.AdjacentSets) {
          ((IContiguousPartsSetMembers) adjacentSet).RemoveAdjacentSet(set);
        }
        _contiguitySets.Remove(set);
        ((IContiguousPartsSetMembers) set).ClearParts();
      } else {
        // Part was new and therefore has never been added to a set
        _partsNeedingSets.Remove(part);
      }

      _checkContiguity = true;
    }

    /// <summary>
    /// Clears the dirty flag without placing pending parts or touching set flags, so the next
    /// UpdateContiguity does nothing.
    /// </summary>
    protected void MarkAsContiguous() {
      IsContiguous = true;
      _checkContiguity = false;
    }

    private void ProcessPartsNeedingSets() {
      foreach (var part in _partsNeedingSets) {
        TempHashSet<ContiguousPartsSet<TPart>> adjacentSets = TempHashSet<ContiguousPartsSet<TPart>>.Alloc();
        // AllowedContiguity is turned by the part's rotation. The neighbour's is turned by its
        // rotation plus 2, which gives its side facing back, and a link needs a shared flag on
        // both sides.
        var rotatedContiguity = part.Rules.AllowedContiguity.Rotate(part.Rotation);
        foreach (var (adjCellLoc, adjCellFlags) in part.GetAdjacentCellsWithAdjacency(PartRectType.Physical, rotatedContiguity)) {
          var adjCellPart = _partsManager[adjCellLoc, PartRectType.Physical];
          if (adjCellPart != null) {
            var oppCellFlags = adjCellPart.Rules.AllowedContiguity.Rotate(adjCellPart.Rotation + 2);
            // Neighbours still pending have no set and are skipped. When they are placed later
            // they find this part's set, because the map is filled at 513.
            if ((adjCellFlags & oppCellFlags) != AdjacencyFlags.None &&
                _setsByPart.TryGetValue(adjCellPart, out var adjacentSet)) {

              adjacentSets.Add(adjacentSet);
            }
          }
        }

        ContiguousPartsSet<TPart> setToAddTo = null;
        foreach (ContiguousPartsSet<TPart> set in adjacentSets) {
          // A set at or past the ideal width accepts the part only if the part lies within its
          // left and right bounds. For example, bounds from 0 to 12 reject a part starting at 13,
          // while a 6-wide set takes it. The same rule applies to height.
          var b = part.PhysicalRect;
          // If one direction is larger than the ideal, then need to check if the part will
          // fit in the set's bounds on that direction
          if (set.Bounds.Width < IDEAL_SET_WIDTH ||
              (b.Left >= set.Bounds.Left && b.Right <= set.Bounds.Right)) {
            if (set.Bounds.Height < IDEAL_SET_HEIGHT ||
                (b.Top >= set.Bounds.Top && b.Bottom <= set.Bounds.Bottom)) {
              // Among the sets that fit, the one with the fewest parts is chosen.
              if (setToAddTo == null || set.Count < setToAddTo.Count) {
                setToAddTo = set;
              }
            }
          }
        }

        if (setToAddTo == null) {
          setToAddTo = CreateSet(0, part);
          _contiguitySets.Add(setToAddTo);
        } else {
          ((IContiguousPartsSetMembers) setToAddTo).AddPart(part);
        }
        // Dictionary.Add throws if the part already has a set, so a part must appear in the
        // pending list only once.
        _setsByPart.Add(part, setToAddTo);

        foreach (var adjacentSet in adjacentSets) {
          if (adjacentSet != setToAddTo) {
            // setToAddTo's bounds grow with each merge, so later neighbours in this loop are
            // tested against the enlarged bounds.
            var combRect = IntRect.BoundRects(setToAddTo.Bounds, adjacentSet.Bounds);
            if (combRect.Width <= IDEAL_SET_WIDTH &&
                combRect.Height <= IDEAL_SET_HEIGHT) {

              // Probably more efficient to combine, and if already large doesn't matter as much
              CombineSets(setToAddTo, adjacentSet);
            } else {
              ((IContiguousPartsSetMembers) adjacentSet).AddAdjacentSet(setToAddTo);
              ((IContiguousPartsSetMembers) setToAddTo).AddAdjacentSet(adjacentSet);
            }
          }
        }

        adjacentSets.Dispose();
      }
      _partsNeedingSets.Clear();
    }

    /// <summary>
    /// Moves set2's parts and adjacency into set1. Each neighbour of set2 links to set1 instead.
    /// set2 leaves the list, and set1's contiguity becomes unknown until the next numbering.
    /// </summary>
    private void CombineSets(ContiguousPartsSet<TPart> set1, ContiguousPartsSet<TPart> set2) {
      foreach (var setPart in set2) {
        ((IContiguousPartsSetMembers) set1).AddPart(setPart);
        _setsByPart[setPart] = set1;
      }
      ((IContiguousPartsSetMembers) set2).ClearParts();
      foreach (var set in set2.AdjacentSets) {
        ((IContiguousPartsSetMembers) set1).AddAdjacentSet(set);
        ((IContiguousPartsSetMembers) set).AddAdjacentSet(set1);
        ((IContiguousPartsSetMembers) set).RemoveAdjacentSet(set2);
      }
      _contiguitySets.Remove(set2);

      ((IContiguousPartsSetMembers) set1).ResetIsContiguousToUnknown();
    }

    /// <summary>
    /// The number given is overwritten by SetContiguityNumber in the next UpdateContiguity walk,
    /// which numbers every listed set.
    /// </summary>
    protected virtual ContiguousPartsSet<TPart> CreateSet(int contiguityNum, TPart firstPart) =>
      new ContiguousPartsSet<TPart>(contiguityNum, firstPart);
  }
}
