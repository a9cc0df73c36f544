/*
 * Groups parts into one set, keeping a running bounding rectangle, total area and count of
 * contiguity-origin parts as each part is added, plus links to adjacent sets. Only the contiguity
 * manager can change a set, through the explicitly implemented member interface, so other code
 * sees read-only properties while the manager adds and clears parts, links sets, renumbers them
 * and records contiguity. The contiguous flag has three states, with null meaning not yet known.
 */
using Halfling.Geometry;
using System.Collections;
using System.Collections.Generic;

namespace Garvetix.Ships.Parts
{
    class ContiguousPartsSet<TPart>
        : IEnumerable<TPart>, CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers
        where TPart : CommonBasePart
    {
        readonly List<TPart>                         _parts    = new List<TPart>();
        /// <summary>
        /// Adjacency is stored only on this set, since AddAdjacentSet does not add the reverse
        /// link; adding the same set twice leaves one entry.
        /// </summary>
        readonly HashSet<ContiguousPartsSet<TPart>> _adjacent = new HashSet<ContiguousPartsSet<TPart>>();

        /// <summary>
        /// A count rather than a flag: HasContiguityOrigin is true while it is above zero, and
        /// ClearParts sets it back to zero.
        /// </summary>
        int       _contiguityOrigins = 0;
        bool?    _isContiguous;

        public int Count
        {
            get { return _parts.Count; }
        }

        public IEnumerable<ContiguousPartsSet<TPart>> AdjacentSets
        {
            get
            {
                foreach (var set in _adjacent)
                    yield return set;
            }
        }

        public int ContiguityNumber { get; private set; }

        public bool? IsContiguous
        {
            get { return _isContiguous; }
        }

        public bool HasContiguityOrigin
        {
            get { return _contiguityOrigins > 0; }
        }

        public int TotalArea { get; private set; }

        public IntRect Bounds { get; private set; }

        public ContiguousPartsSet(int contiguityNum, TPart firstPart)
        {
             ContiguityNumber = contiguityNum;
             // Bounds starts as the first part's rectangle so the union in AddPart has a base;
             // bounding that rectangle with itself leaves it unchanged.
             Bounds           = firstPart.PhysicalRect;

            ((CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers)this).AddPart(firstPart);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<TPart> GetEnumerator()
        {
            return _parts.GetEnumerator();
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.AddPart(TPart part)
        {
            if (part == null)
                throw new System.ArgumentNullException(nameof(part));

             _parts.Add(part);
            var bounds = Bounds;
            var partRect = part.PhysicalRect;
            Bounds = IntRect.BoundRects(ref bounds, ref partRect);

            var size = part.PhysicalSize;
            // Area is width times height of the physical size, e.g. a 2 by 3 part adds 6.
            TotalArea += size.X * size.Y;

            if (part.Rules.IsContiguityOrigin)
                _contiguityOrigins++;
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.ClearParts()
        {
             _parts.Clear();
            _contiguityOrigins = 0;
            TotalArea = 0;
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.AddAdjacentSet(ContiguousPartsSet<TPart> set)
        {
            if (set == null)
                throw new System.ArgumentNullException(nameof(set));

             _adjacent.Add(set);
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.RemoveAdjacentSet(ContiguousPartsSet<TPart> set)
        {
            if (set == null)
                throw new System.ArgumentNullException(nameof(set));

             _adjacent.Remove(set);
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.SetContiguityNumber(int num)
        {
            ContiguityNumber = num;
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.SetIsContiguous(bool contiguous, CommonBasePartsManager<TPart> partsManager)
        {
            // Comparing against the nullable field means the first call from the unknown state
            // always counts as a change, e.g. null to false still calls OnContiguousChanged.
            if (contiguous != _isContiguous)
            {
                _isContiguous = contiguous;
                OnContiguousChanged(partsManager);
            }
        }

        void CommonBaseContiguityManager<TPart>.IContiguousPartsSetMembers.ResetIsContiguousToUnknown()
        {
            // Returns to unknown without calling OnContiguousChanged, so the next SetIsContiguous
            // call fires it whatever value it passes.
            _isContiguous = null;
        }

        protected virtual void OnContiguousChanged(CommonBasePartsManager<TPart> partsManager) {}
    }
}
