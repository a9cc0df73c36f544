using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Halfling.Pooling;

namespace Halfling.Geometry.Containers
{
    /// <summary>
    /// Represents a layered list of <see cref="Geo{T, P}"/> structures.
    /// </summary>
    /// <typeparam name="TObj">The type of object in this instance.</typeparam>
    /// <typeparam name="TPos">The position of the object in this instance.</typeparam>
    public partial class GeoList<TObj, TPos> : List<Geo<TObj, TPos>>, ICollection<Geo<TObj, TPos>> where TPos : IShape
    {
        /// <inheritdoc/>
        bool ICollection<Geo<TObj, TPos>>.IsReadOnly => false;

        /// <summary>
        /// Gets all the objects in this instance.
        /// </summary>
        public IEnumerable<TObj> Objects => GetObjects();

        /// <summary>
        /// Gets all the positions in this instance.
        /// </summary>
        public IEnumerable<TPos> Positions => GetPositions();

        /// <inheritdoc/>
        public GeoList()
        {
            // The constructors without a tester all fall back to the shared default tester, so
            // every search method has one to call.
            _tester = ShapeTester<IShape, TPos>.Default;
        }

        /// <inheritdoc/>
        public GeoList(IEnumerable<Geo<TObj, TPos>> collection) : base(collection)
        {
            _tester = ShapeTester<IShape, TPos>.Default;
        }

        /// <inheritdoc/>
        public GeoList(int capacity) : base(capacity)
        {
            _tester = ShapeTester<IShape, TPos>.Default;
        }

        /// <summary>
        /// Initializes a <see cref="GeoList{T, P}"/> with the specified tester.
        /// </summary>
        /// <param name="tester">The tester instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tester"/> was <see langword="null"/>.</exception>
        public GeoList(IShapeTester<IShape, TPos> tester) : base()
        {
            // Rejecting null here makes a missing tester fail at construction instead of on the
            // first spatial query.
            _ = tester ?? throw new ArgumentNullException(nameof(tester));
            _tester = tester;
        }

        /// <summary>
        /// Initializes a <see cref="GeoList{T, P}"/> with the specified tester and collection.
        /// </summary>
        /// <param name="collection">The existing collection.</param>
        /// <param name="tester">The tester instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tester"/> was <see langword="null"/>.</exception>
        public GeoList(IEnumerable<Geo<TObj, TPos>> collection, IShapeTester<IShape, TPos> tester) : base(collection)
        {
            _ = tester ?? throw new ArgumentNullException(nameof(tester));
            _tester = tester;
        }

        /// <summary>
        /// Initializes a <see cref="GeoList{T, P}"/> with the specified tester and capacity.
        /// </summary>
        /// <param name="capacity">The capacity of the collection.</param>
        /// <param name="tester">The tester instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="tester"/> was <see langword="null"/>.</exception>
        public GeoList(int capacity, IShapeTester<IShape, TPos> tester) : base(capacity)
        {
            _ = tester ?? throw new ArgumentNullException(nameof(tester));
            _tester = tester;
        }

        #region Methods

        #region Object pairing

        /// <summary>
        /// Adds an object and its position to the end of this instance.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layer">The layer index of the object.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="layer"/> was less than 0 or greater than 31.</exception>
        public void Add(TObj obj, TPos pos, int layer = 0) => base.Add(new Geo<TObj, TPos>(obj, pos, layer));

        /// <summary>
        /// Inserts an object and its position at the specified zero-based index of the instance.
        /// </summary>
        /// <param name="index">The index at which to insert the pair.</param>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layer">The layer index of the object.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="layer"/> was less than 0 or greater than 31.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> was less than 0 or greater than <see cref="Count"/>.</exception>
        public void Insert(int index, TObj obj, TPos pos, int layer = 0) => base.Insert(index, new Geo<TObj, TPos>(obj, pos, layer));

        /// <summary>
        /// Removes the first occurrence of the specified object and position from this instance.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the object-position pair is successfully located and removed; otherwise, <see langword="false"/>.</returns>
        public bool Remove(TObj obj, TPos pos, uint layerMask = uint.MaxValue)
        {
            // Only the first match in list order is removed. Later duplicates on matching layers
            // stay in the list.
            int match = IndexOf(obj, pos, layerMask);
            if (match >= 0)
            {
                RemoveAt(match);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first occurrence of the specified object and any position from this instance.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the object-position pair is successfully located and removed; otherwise, <see langword="false"/>.</returns>
        public bool RemoveObject(TObj obj, uint layerMask = uint.MaxValue)
        {
            int match = IndexOfObject(obj, layerMask);
            if (match >= 0)
            {
                RemoveAt(match);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the first occurrence of the specified position and any object from this instance.
        /// </summary>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the object-position pair is successfully located and removed; otherwise, <see langword="false"/>.</returns>
        public bool RemovePosition(TPos pos, uint layerMask = uint.MaxValue)
        {
            int match = IndexOfPosition(pos, layerMask);
            if (match >= 0)
            {
                RemoveAt(match);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether an object and its position is in this instance.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the pair is found in this instance; otherwise <see langword="false"/>.</returns>
        public bool Contains(TObj obj, TPos pos, uint layerMask = uint.MaxValue) => IndexOf(obj, pos, layerMask) >= 0;

        /// <summary>
        /// Determines whether an object is in this instance.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the object is found in this instance; otherwise <see langword="false"/>.</returns>
        public bool ContainsObject(TObj obj, uint layerMask = uint.MaxValue) => IndexOfObject(obj, layerMask) >= 0;

        /// <summary>
        /// Determines whether a position is in this instance.
        /// </summary>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns><see langword="true"/> if the position is found in this instance; otherwise <see langword="false"/>.</returns>
        public bool ContainsPosition(TPos pos, uint layerMask = uint.MaxValue) => IndexOfPosition(pos, layerMask) >= 0;

        /// <summary>
        /// Searches this instance for a particular object and position combination.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>The index of the pair if it could be found in this instance, or -1 if it could not be found.</returns>
        public int IndexOf(TObj obj, TPos pos, uint layerMask = uint.MaxValue)
        {
            // This is a linear scan, so the lowest matching index wins. The layer test runs first
            // and skips the Equals calls for masked-out entries.
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                {
                    // Equality is asked of the stored object, so its Equals override decides. A
                    // stored null reference-type object throws here.
                    if (geo.Object.Equals(obj))
                    {
                        if (geo.Position.Equals(pos))
                            return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Searches this instance for a particular object and position combination.
        /// </summary>
        /// <param name="obj">The object instance.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>The index of the pair if it could be found in this instance, or -1 if it could not be found.</returns>
        public int IndexOfObject(TObj obj, uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                {
                    if (geo.Object.Equals(obj))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Searches this instance for a particular position combination.
        /// </summary>
        /// <param name="pos">The position of the object.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>The index of the pair if it could be found in this instance, or -1 if it could not be found.</returns>
        public int IndexOfPosition(TPos pos, uint layerMask = uint.MaxValue)
        {

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                {
                    if (geo.Position.Equals(pos))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gets an enumerator to iterate all the geos in this instance.
        /// </summary>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An enumerator to iterate all the geos in this instance.</returns>
        public IEnumerable<Geo<TObj, TPos>> GetGeos(uint layerMask = uint.MaxValue)
        {
            // This is a deferred iterator that reads Count and the indexer on every step. It does
            // not detect changes to the list the way List's own enumerator does. Items appended
            // during enumeration are yielded, and removals can skip an item.
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    yield return geo;
            }
        }

        /// <summary>
        /// Gets all the geos in this instance.
        /// </summary>
        /// <param name="geos">The instance to receive the geos.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="geos"/> was <see langword="null"/>.</exception>
        public void GetGeos(ICollection<Geo<TObj, TPos>> geos, uint layerMask = uint.MaxValue)
        {
            // Matches are appended. The target collection is not cleared first, so earlier
            // contents remain.
            _ = geos ?? throw new ArgumentNullException(nameof(geos));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    geos.Add(geo);
            }
        }

        /// <summary>
        /// Gets an enumerator to iterate all the objects in this instance.
        /// </summary>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An enumerator to iterate all the objects in this instance.</returns>
        public IEnumerable<TObj> GetObjects(uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    yield return geo.Object;
            }
        }

        /// <summary>
        /// Gets all the objects in this instance.
        /// </summary>
        /// <param name="objects">The instance to receive the objects.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="objects"/> was <see langword="null"/>.</exception>
        public void GetObjects(ICollection<TObj> objects, uint layerMask = uint.MaxValue)
        {
            _ = objects ?? throw new ArgumentNullException(nameof(objects));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    objects.Add(geo.Object);
            }
        }

        /// <summary>
        /// Gets an enumerator to iterate all the positions in this instance.
        /// </summary>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An enumerator to iterate all the positions in this instance.</returns>
        public IEnumerable<TPos> GetPositions(uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    yield return geo.Position;
            }
        }

        /// <summary>
        /// Gets all the positions in this instance.
        /// </summary>
        /// <param name="positions">The instance to receive the positions.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="positions"/> was <see langword="null"/>.</exception>
        public void GetPositions(ICollection<TPos> positions, uint layerMask = uint.MaxValue)
        {
            _ = positions ?? throw new ArgumentNullException(nameof(positions));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                    positions.Add(geo.Position);
            }
        }
        #endregion

        #region Physics Shapes
        /// <summary>
        /// Gets an enumerator to iterate all the geos in this instance that intersect exactly with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An iterator to iterate all the geos in this instance that intersect at exactly the search condition.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindAt(IShape search, uint layerMask = uint.MaxValue) => 
            this.Where(geo => geo.MatchesLayerMask(layerMask) && _tester.SearchEqualsPos(search, geo.Position));

        /// <summary>
        /// Gets all the geos in this instance that intersect exactly with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="found">The instance to receive the found items.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="found"/> was <see langword="null"/>.</exception>
        public void FindAt(IShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            // The null check runs eagerly, before any item is tested. The enumerable overload only
            // evaluates when iterated.
            _ = found ?? throw new ArgumentNullException(nameof(found));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                // The tester gets the search shape first and the position second. Each query picks
                // a differently named test, so the argument order must stay as written.
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchEqualsPos(search, geo.Position))
                    found.Add(geo);
            }
        }

        /// <summary>
        /// Determines whether any geo in this instance intersect exactly with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <returns><see langword="true"/> if any geo is found in this instance that intersects at exactly the search condition.</returns>
        public bool HasAt(IShape search, uint layerMask = uint.MaxValue)
        {
            // This returns at the first hit, so at most one tester call succeeds. An empty list,
            // or a mask matching no layer, gives false.
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchEqualsPos(search, geo.Position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets an enumerator to iterate all the geos in this instance that are fully contained by the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An iterator to iterate all the geos in this instance that are fully contained by the search condition.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindWithin(IShape search, uint layerMask = uint.MaxValue) =>
            this.Where(geo => geo.MatchesLayerMask(layerMask) && _tester.SearchContainsPos(search, geo.Position));

        /// <summary>
        /// Gets all the geos in this instance that are fully contained by the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="found">The instance to receive the found items.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="found"/> was <see langword="null"/>.</exception>
        public void FindWithin(IShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            _ = found ?? throw new ArgumentNullException(nameof(found));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                // The search shape must contain the position, which is the reverse of
                // FindContains.
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchContainsPos(search, geo.Position))
                    found.Add(geo);
            }
        }

        /// <summary>
        /// Determines whether any geo in this instance are fully contained by the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <returns><see langword="true"/> if any geo is found in this instance that are fully contained by the search condition.</returns>
        public bool HasWithin(IShape search, uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchContainsPos(search, geo.Position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets an enumerator to iterate all the geos in this instance that contain the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An iterator to iterate all the geos in this instance that contain the search condition.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindContains(IShape search, uint layerMask = uint.MaxValue) =>
            this.Where(geo => geo.MatchesLayerMask(layerMask) && _tester.PosContainsSearch(geo.Position, search));

        /// <summary>
        /// Gets all the geos in this instance that contain the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="found">The instance to receive the found items.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="found"/> was <see langword="null"/>.</exception>
        public void FindContains(IShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            _ = found ?? throw new ArgumentNullException(nameof(found));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                // The arguments are reversed from FindWithin: here the stored position must
                // contain the search shape.
                if (geo.MatchesLayerMask(layerMask) && _tester.PosContainsSearch(geo.Position, search))
                    found.Add(geo);
            }
        }

        /// <summary>
        /// Determines whether any geo in this instance contain the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <returns><see langword="true"/> if any geo is found in this instance that contain the search condition.</returns>
        public bool HasContains(IShape search, uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask) && _tester.PosContainsSearch(geo.Position, search))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gets an enumerator to iterate all the geos in this instance that intersect with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An iterator to iterate all the geos in this instance that intersect with the search condition.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindIntersectsWith(IShape search, uint layerMask = uint.MaxValue) =>
            this.Where(geo => geo.MatchesLayerMask(layerMask) && _tester.SearchIntersectsWithPos(search, geo.Position));

        /// <summary>
        /// Gets all the geos in this instance that intersect with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="found">The instance to receive the found items.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="found"/> was <see langword="null"/>.</exception>
        public void FindIntersectsWith(IShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            _ = found ?? throw new ArgumentNullException(nameof(found));

            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchIntersectsWithPos(search, geo.Position))
                    found.Add(geo);
            }
        }

        /// <summary>
        /// Determines whether any geo in this instance intersect with the search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <returns><see langword="true"/> if any geo is found in this instance that intersect with the search condition.</returns>
        public bool HasIntersectsWith(IShape search, uint layerMask = uint.MaxValue)
        {
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask) && _tester.SearchIntersectsWithPos(search, geo.Position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the closest geo to the specific search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>A <see langword="valuetype"/> containing the closest geo and its distance to <paramref name="search"/>
        /// in <see cref="Nullable{T}"/>, or <see langword="null"/> if no object is closer than an infinite distance away (i.e., no geo).</returns>
        public (Geo<TObj, TPos> Found, float Distance)? FindSingleClosest(IShape search, uint layerMask = uint.MaxValue)
        {
            // A nullable holds the best match because any Geo value, including default, could be a
            // real entry.
            Geo<TObj, TPos>? found = null;
            // Only a distance strictly below infinity can replace this. Entries whose squared
            // distance is infinity or NaN are never picked, and if every entry is like that the
            // result is null.
            float minDist = float.PositiveInfinity;
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                {
                    // Squared distances keep the same order as plain distances when both are
                    // non-negative. For example, 3 and 4 become 9 and 16, so only the winner needs
                    // a square root.
                    var dist = geo.Position.DistanceSquaredTo(search);
                    // The strict comparison keeps the earliest entry among equal distances.
                    if (dist < minDist)
                    {
                        found = geo;
                        minDist = dist;
                    }
                }
            }

            if (found.HasValue)
            {
                return (found.Value, Mathx.Sqrt(minDist));
            }
            // For a nullable tuple, default is null. This is returned for an empty list or when no
            // layer matches.
            return default;
        }

        /// <summary>
        /// This runs once per closed generic type, so every query shares one comparer instance.
        /// </summary>
        static GeoList()
        {
            // The comparer orders by Distance only, so ties between geos come out in an order it
            // does not define. It serves squared and plain distances alike.
            s_closestComparer = Comparer<(Geo<TObj, TPos> Geo, float Distance)>.Create((a, b) => a.Distance.CompareTo(b.Distance));
        }

        private static readonly IComparer<(Geo<TObj, TPos> Geo, float Distance)> s_closestComparer;

        /// <summary>
        /// Finds the closest geos to the specific search condition.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <returns>An iterator that contains a <see langword="valuetuple"/> containing the closest geo and its distance to <paramref name="search"/>.</returns>
        public IEnumerable<(Geo<TObj, TPos> Found, float Distance)> FindClosest(IShape search, uint layerMask = uint.MaxValue)
        {
            // The pooled queue is released when the iterator finishes or its enumerator is
            // disposed, as foreach does on break. A caller that abandons the enumerator without
            // disposing it keeps the queue out of the pool.
            using var queue = TempMinQueue<(Geo<TObj, TPos> Geo, float Distance)>
                .Alloc(s_closestComparer);

            // Every matching item is queued on the first MoveNext, before anything is yielded, so
            // the first step costs a full scan.
            for (int i = 0; i < Count; i++)
            {
                var geo = this[i];
                if (geo.MatchesLayerMask(layerMask))
                {
                    var dist = geo.Position.DistanceSquaredTo(search);
                    // The squared distance is stored, and the square root is taken only when an
                    // item is yielded.
                    queue.Enqueue((geo, dist));
                }
            }

            // Items come out in ascending distance order. A caller who stops early never pays the
            // root for the rest.
            while (queue.Count > 0)
            {
                var (geo, dist) = queue.Dequeue();
                yield return (geo, Mathx.Sqrt(dist));
            }
        }

        /// <summary>
        /// Gets the geos in this instance that are closest to the search condition, ordered by distance.
        /// </summary>
        /// <param name="search">The search condition.</param>
        /// <param name="found">The instance to receive the found items.</param>
        /// <param name="maxToFind">The maximum number of items to find.</param>
        /// <param name="layerMask">The layer mask to match component layers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="found"/> was <see langword="null"/>.</exception>
        public void FindClosest(IShape search, ICollection<(Geo<TObj, TPos> Found, float Distance)> found, int maxToFind = int.MaxValue, uint layerMask = uint.MaxValue)
        {
            _ = found ?? throw new ArgumentNullException(nameof(found));

            // With no limit that could cut the results and a mask covering all 32 layers, every
            // entry qualifies. The code sorts all of them and skips the queue and the mask test.
            if (maxToFind >= Count && layerMask == uint.MaxValue)
            {
                using var buffer = TempList<(Geo<TObj, TPos> Found, float Distance)>.Alloc();
                for (int i = 0; i < Count; i++)
                {
                    var curr = this[i];
                    // The plain distance is measured here, so the sorted results need no square
                    // root afterwards.
                    var distance = curr.Position.DistanceTo(search);
                    buffer.Add((curr, distance));
                }
                // This sorts in ascending distance with the shared comparer. Ties keep no defined
                // order.
                buffer.Sort(s_closestComparer);
                for (int i = 0; i < buffer.Count; i++)
                {
                    found.Add(buffer[i]);
                }
            }
            else
            {
                // When a limit or a mask applies, all matching items are still queued. Only the
                // dequeue count is capped.
                using var queue = TempMinQueue<(Geo<TObj, TPos> Geo, float Distance)>
                    .Alloc(s_closestComparer);

                for (int i = 0; i < Count; i++)
                {
                    var geo = this[i];
                    if (geo.MatchesLayerMask(layerMask))
                    {
                        var dist = geo.Position.DistanceSquaredTo(search);
                        queue.Enqueue((geo, dist));
                    }
                }

                // Each pass spends one from maxToFind. For example, with maxToFind 2 and five
                // matches, only the two nearest are added. A maxToFind of zero or less adds
                // nothing.
                for (; queue.Count > 0 && maxToFind > 0; maxToFind--)
                {
                    var (geo, dist) = queue.Dequeue();
                    found.Add((geo, Mathx.Sqrt(dist)));
                }
            }
        }
        #endregion

        #endregion
    }
}
