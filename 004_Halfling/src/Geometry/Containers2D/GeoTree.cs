using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Halfling.Collections;
using Halfling.Geometry.Containers;
using Halfling.Pooling;

namespace Halfling.Geometry.Containers2D
{
    /// <summary>
    /// A spatial data structure that holds non-overlapping axis-aligned bounding boxes inside a dynamic BVH.
    /// </summary>
    /// <typeparam name="TObj">The Object Type.</typeparam>
    /// <typeparam name="TPos">The Spatial Position Type (must be <see cref="IBounded2DShape"/>).</typeparam>
    public class GeoTree<TObj, TPos> : CollectionBase<Geo<TObj, TPos>>, IEnumerable where TPos : IBounded2DShape
    {
        /// <summary>
        /// The number of the <see cref="Geo{TObj, TPos}"/>s currently stored in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        public override int Count => _leaves.Count;
        /// <summary>
        /// All the <see cref="Object"/>s currently stored in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        public IEnumerable<TObj> Objects => this.Select((geo) => geo.Object);
        /// <summary>
        /// All the <see cref="Position"/>s currently stored in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        public IEnumerable<TPos> Positions => this.Select((geo) => geo.Position);
        /// <summary>
        /// All the indices in the <see cref="GeoTree{TObj, TPos}"/> used for grabbing the internal representation of <see cref="Geo{TObj, TPos}"/>.
        /// </summary>
        /// <remarks>
        /// These indices are not contiguous, and are not guaranteed to be sorted, use only for finding specific <see cref="Geo{TObj, TPos}"/>s',
        /// which are invalidated if the <see cref="Geo{TObj, TPos}"/> is removed from the <see cref="GeoTree{TObj, TPos}"/>.
        /// </remarks>
        public IEnumerable<int> Keys => _leaves.Keys;
        /// <summary>
        /// Retrieves the <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The internal index of the desired <see cref="Geo{TObj, TPos}"/>.</param>
        public Geo<TObj, TPos> this[int key] => _leaves[key].Geo;

        /// <summary>
        /// Extra padding around each leaf's bounds, so that an entry that moves a little stays in
        /// its leaf instead of being reinserted.
        /// </summary>
        public float BoundsInflate { get; set; }

        /// <summary>
        /// Number of spare nodes pre-created by every constructor so that early inserts do not
        /// allocate.
        /// </summary>
        private const int INIT_NODES = 256;

        /// <summary>
        /// Maps each live key to its leaf node. Count, Keys, the indexer and key lookups read from
        /// here, not from the tree.
        /// </summary>
        private readonly Dictionary<int, Node> _leaves;
        /// <summary>
        /// The next candidate key. It starts at int.MinValue, and AllocateNode skips keys still in
        /// use.
        /// </summary>
        private int _nextKey;
        /// <summary>
        /// Pool of spare nodes, reused by both leaf and branch allocation.
        /// </summary>
        private readonly Stack<Node> _recycledNodes;
        /// <summary>
        /// Null when the tree is empty. A lone entry is itself the root leaf.
        /// </summary>
        private Node _root;
        private readonly IShapeTester<I2DShape, TPos> _posTester;
        private readonly IShapeTester<I2DShape, Rect> _boundsTester;
        /// <summary>
        /// Orders queue entries by squared distance only. Nodes at equal distances have no defined
        /// order among themselves.
        /// </summary>
        private static readonly Comparer<(Node, float)> s_closestComparer = Comparer<(Node, float)>.Create((a, b) => a.Item2.CompareTo(b.Item2));

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that is empty and uses default <see cref="IShapeTester{I2DShape, TPos}"/> and <see cref="IShapeTester{I2DShape, Rect}"/> to test spatial positions and spatial bounds.
        /// </summary>
        public GeoTree()
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();
            _posTester = ShapeTester<IShape, TPos>.Default;
            _boundsTester = ShapeRectTester<I2DShape>.Default;
            AddRecycledNodes(INIT_NODES);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that contains the values copied from the specified <paramref name="collection"/> and uses default <see cref="IShapeTester{I2DShape, TPos}"/> and <see cref="IShapeTester{I2DShape, Rect}"/> to test spatial positions and spatial bounds.
        /// </summary>
        /// <param name="collection">The collection whose values are copied to the new <see cref="GeoTree{TObj, TPos}"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="collection"/> is null.</exception>
        public GeoTree(IEnumerable<Geo<TObj, TPos>> collection)
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();

            // The containers are created before the argument checks, but an exception still leaves
            // no usable instance.
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            _posTester = ShapeTester<IShape, TPos>.Default;
            _boundsTester = ShapeRectTester<I2DShape>.Default;
            AddRecycledNodes(INIT_NODES);
            // Entries are added one by one through Add, so the tree shape depends on the
            // collection's order.
            AddRange(collection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that is empty and uses the specified <paramref name="positionTester"/> and default <see cref="IShapeTester{I2DShape, Rect}"/> to test spatial positions and spatial bounds.
        /// </summary>
        /// <param name="positionTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial positions.</param>
        /// <exception cref="ArgumentNullException"><paramref name="positionTester"/> is null.</exception>
        public GeoTree(IShapeTester<I2DShape, TPos> positionTester)
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();

            if (positionTester == null)
            {
                throw new ArgumentNullException(nameof(positionTester));
            }

            _posTester = positionTester;
            _boundsTester = ShapeRectTester<I2DShape>.Default;
            AddRecycledNodes(INIT_NODES);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that contains the values copied from the specified <paramref name="collection"/> and uses the specified <paramref name="positionTester"/> and default <see cref="IShapeTester{I2DShape, Rect}"/> to test spatial positions and spatial bounds.
        /// </summary>
        /// <param name="collection">The collection whose values are copied to the new <see cref="GeoTree{TObj, TPos}"/>.</param>
        /// <param name="positionTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial positions.</param>
        /// <exception cref="ArgumentNullException"><paramref name="collection"/> is null.<br/>-or-<br/><paramref name="positionTester"/> is null.</exception>
        public GeoTree(IEnumerable<Geo<TObj, TPos>> collection, IShapeTester<I2DShape, TPos> positionTester)
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();

            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (positionTester == null)
            {
                throw new ArgumentNullException(nameof(positionTester));
            }

            _posTester = positionTester;
            _boundsTester = ShapeRectTester<I2DShape>.Default;
            AddRecycledNodes(INIT_NODES);
            AddRange(collection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that is empty and uses the specified <paramref name="positionTester"/> and <paramref name="boundsTester"/> to test spatial positions and spatial bounds.
        /// </summary>
        /// <param name="positionTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial positions.</param>
        /// <param name="boundsTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial bounds.</param>
        /// <exception cref="ArgumentNullException"><paramref name="positionTester"/> is null.<br/>-or-<br/><paramref name="boundsTester"/> is null.</exception>    
        public GeoTree(IShapeTester<I2DShape, TPos> positionTester, IShapeTester<I2DShape, Rect> boundsTester)
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();

            if (positionTester == null)
            {
                throw new ArgumentNullException(nameof(positionTester));
            }

            if (boundsTester == null)
            {
                throw new ArgumentNullException(nameof(boundsTester));
            }

            _posTester = positionTester;
            _boundsTester = boundsTester;
            AddRecycledNodes(INIT_NODES);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTree{TObj, TPos}"/> class that contains the values copied from the specified <paramref name="collection"/> and uses the specified <paramref name="positionTester"/> and <paramref name="boundsTester"/> to test spatial positions and spatial bounds.
        /// </summary>
        /// <param name="collection">The collection whose values are copied to the new <see cref="GeoTree{TObj, TPos}"/>.</param>
        /// <param name="positionTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial positions.</param>
        /// <param name="boundsTester">The <see cref="IShapeTester{TSearch, TPos}"/> used to test spatial bounds.</param>
        /// <exception cref="ArgumentNullException"><paramref name="collection"/> is null.<br/>-or-<br/><paramref name="positionTester"/> is null.<br/>-or-<br/><paramref name="boundsTester"/> is null.</exception>
        public GeoTree(IEnumerable<Geo<TObj, TPos>> collection, IShapeTester<I2DShape, TPos> positionTester, IShapeTester<I2DShape, Rect> boundsTester)
        {
            _leaves = new Dictionary<int, Node>();
            _nextKey = int.MinValue;
            _recycledNodes = new Stack<Node>();

            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            if (positionTester == null)
            {
                throw new ArgumentNullException(nameof(positionTester));
            }

            if (boundsTester == null)
            {
                throw new ArgumentNullException(nameof(boundsTester));
            }

            _posTester = positionTester;
            _boundsTester = boundsTester;
            AddRecycledNodes(INIT_NODES);
            AddRange(collection);
        }

        #region == Add ==

        /// <summary>
        /// Adds the specified <paramref name="geo"/> to this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="geo">The <see cref="Geo{TObj, TPos}"/> to add.</param>
        public override void Add(Geo<TObj, TPos> geo)
        {
            // The key is discarded. Use AddGetKey to be able to address this entry by key later.
            AddGetKey(geo);
        }

        /// <summary>
        /// Adds the specified <paramref name="obj"/> at the specified <paramref name="pos"/> and the specified <paramref name="layer"/> to this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="obj">The object to add.</param>
        /// <param name="pos">The spatial position to add it at.</param>
        /// <param name="layer">The layer to add it to.</param>
        public void Add(TObj obj, TPos pos, int layer = 0)
        {
            AddGetKey(new Geo<TObj, TPos>(obj, pos, layer));
        }

        /// <summary>
        /// Adds the specified <paramref name="geo"/> to this <see cref="GeoTree{TObj, TPos}"/> and returns a key with which the <paramref name="geo"/> can be referenced in the future.
        /// </summary>
        /// <param name="geo">The <see cref="Geo{TObj, TPos}"/> to add.</param>
        /// <returns>The key which can be used to reference the <paramref name="geo"/> in the future.</returns>
        public int AddGetKey(Geo<TObj, TPos> geo)
        {
            // The node is registered under its key before it is linked into the tree.
            var node = AllocateNode(geo, out var key);
            AddLeaf(node);
            return key;
        }

        /// <summary>
        /// Adds the specified <paramref name="obj"/> at the specified <paramref name="pos"/> and the specified <paramref name="layer"/> to this <see cref="GeoTree{TObj, TPos}"/> and returns a key with which the <paramref name="obj"/> can be referenced in the future.
        /// </summary>
        /// <param name="obj">The object to add.</param>
        /// <param name="pos">The spatial position to add it at.</param>
        /// <param name="layer">The layer to add it to.</param>
        /// <returns>The key which can be used to reference the <paramref name="obj"/> in the future.</returns>
        public int AddGetKey(TObj obj, TPos pos, int layer = 0)
        {
            return AddGetKey(new Geo<TObj, TPos>(obj, pos, layer));
        }

        #endregion

        #region == Move ==

        /// <summary>
        /// Moves the <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="key"/> to the specified <paramref name="newPos"/> and optionally <see cref="Geo{TObj, TPos}.Layer"/>.
        /// </summary>
        /// <param name="key">The key of the <see cref="Geo{TObj, TPos}"/> that should be moved.</param>
        /// <param name="newPos">The new position of the <see cref="Geo{TObj, TPos}"/>.</param>
        /// <param name="newLayer">The new <see cref="Geo{TObj, TPos}.Layer"/> of the <see cref="Geo{TObj, TPos}"/>. If <c>null</c>, the current layer is retained.</param>
        /// <returns><b>true</b> if there was a <see cref="Geo{TObj, TPos}"/> previously added at the specified <paramref name="key"/>, or <b>false</b> if there was not.</returns>
        /// <remarks>This method is faster at moving the internal representation of the <see cref="Geo{TObj, TPos}"/> through the <see cref="GeoTree{TObj, TPos}"/> than <see cref="Move(Geo{TObj, TPos}, TPos, int?)"/>, 
        /// <see cref="Move(TObj, TPos, TPos, int?, uint)"/> and <see cref="Move(TObj, TPos, int?, uint)"/>.</remarks>
        public bool Move(int key, TPos newPos, int? newLayer = null)
        {
            // A key lookup is a single dictionary probe, with no tree search.
            if (_leaves.TryGetValue(key, out var leaf))
            {
                MoveLeaf(leaf, newPos, newLayer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the specified <paramref name="geo"/> to the specified <paramref name="newPos"/> and optionally <see cref="Geo{TObj, TPos}.Layer"/> only if it is contained within this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="geo">The <see cref="Geo{TObj, TPos}"/> to move.</param>
        /// <param name="newPos">The new position of the <paramref name="geo"/>.</param>
        /// <param name="newLayer">The new <paramref name="geo"/>.<see cref="Geo{TObj, TPos}.Layer"/>. If <c>null</c>, the current layer is retained.</param>
        /// <returns><b>true</b> if the <paramref name="geo"/> was added to the <see cref="GeoTree{TObj, TPos}"/> and was moved to the <paramref name="newPos"/>, or <b>false</b> if the <paramref name="geo"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// If the <see cref="Geo{TObj, TPos}"/> is unique to this <see cref="GeoTree{TObj, TPos}"/> use <see cref="Move(int, TPos, int?)"/> for improved performance.<br/>
        /// This method is faster at moving the internal representation through the <see cref="GeoTree{TObj, TPos}"/> than <see cref="Move(TObj, TPos, TPos, int?, uint)"/> and <see cref="Move(TObj, TPos, int?, uint)"/>.
        /// </remarks>
        public bool Move(Geo<TObj, TPos> geo, TPos newPos, int? newLayer = null)
        {
            // The lookup uses only the geo's own layer and equality on its object and position, so
            // an equal geo that was added separately will match.
            var leaf = GetLeaf(geo);
            if (leaf != null)
            {
                MoveLeaf(leaf, newPos, newLayer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the specified <paramref name="obj"/> from the specified <paramref name="curPos"/> to the specified <paramref name="newPos"/> and optionally <see cref="Geo{TObj, TPos}.Layer"/> only if it is contained within this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Geo{TObj, TPos}.Object"/> to move.</param>
        /// <param name="curPos">The <see cref="Geo{TObj, TPos}.Position"/> that the <paramref name="obj"/> is located at.</param>
        /// <param name="newPos">The <see cref="Geo{TObj, TPos}.Position"/> that the <paramref name="obj"/> should be moved to.</param>
        /// <param name="newLayer">If <c>null</c>, do not change the <see cref="Geo{TObj, TPos}.Layer"/>, otherwise, change the <see cref="Geo{TObj, TPos}.Layer"/> to the specified layer index.</param>
        /// <param name="layerMask">Which layers to search for the object and position at.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> was added to the <see cref="GeoTree{TObj, TPos}"/> and was moved to the <paramref name="newPos"/>, or <b>false</b> if the <paramref name="obj"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// If the <see cref="Geo{TObj, TPos}"/> is unique to this <see cref="GeoTree{TObj, TPos}"/> use <see cref="Move(int, TPos, int?)"/> or <see cref="Move(Geo{TObj, TPos}, TPos, int?)"/> for improved performance.
        /// </remarks>
        public bool Move(TObj obj, TPos curPos, TPos newPos, int? newLayer = null, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, curPos, layerMask);
            if (leaf != null)
            {
                MoveLeaf(leaf, newPos, newLayer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the specified <paramref name="obj"/> to the specified <paramref name="newPos"/> and optionally <see cref="Geo{TObj, TPos}.Layer"/> only if it is contained within this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Geo{TObj, TPos}.Object"/> to move.</param>
        /// <param name="newPos">The <see cref="Geo{TObj, TPos}.Position"/> that the <paramref name="obj"/> should be moved to.</param>
        /// <param name="newLayer">If <c>null</c>, do not change the <see cref="Geo{TObj, TPos}.Layer"/>, otherwise, change the <see cref="Geo{TObj, TPos}.Layer"/> to the specified layer index.</param>
        /// <param name="layerMask">Which layers to search for the object and position at.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> was added to the <see cref="GeoTree{TObj, TPos}"/> and was moved to the <paramref name="newPos"/>, or <b>false</b> if the <paramref name="obj"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// If the <see cref="Geo{TObj, TPos}"/> is unique to this <see cref="GeoTree{TObj, TPos}"/> use <see cref="Move(int, TPos, int?)"/> or <see cref="Move(Geo{TObj, TPos}, TPos, int?)"/> for improved performance.
        /// </remarks>
        public bool Move(TObj obj, TPos newPos, int? newLayer = null, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, layerMask);
            if (leaf != null)
            {
                MoveLeaf(leaf, newPos, newLayer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the <see cref="Geo{TObj, TPos}"/> from the specified <paramref name="curPos"/> to the specified <paramref name="newPos"/> and optionally <see cref="Geo{TObj, TPos}.Layer"/> only if it is contained within this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="curPos">The <see cref="Geo{TObj, TPos}.Position"/> that the <see cref="Geo{TObj, TPos}"/> is located at.</param>
        /// <param name="newPos">The <see cref="Geo{TObj, TPos}.Position"/> that the <see cref="Geo{TObj, TPos}"/> should be moved to.</param>
        /// <param name="newLayer">If <c>null</c>, do not change the <see cref="Geo{TObj, TPos}.Layer"/>, otherwise, change the <see cref="Geo{TObj, TPos}.Layer"/> to the specified layer index.</param>
        /// <param name="layerMask">Which layers to search for the object and position at.</param>
        /// <returns><b>true</b> if the <see cref="Geo{TObj, TPos}"/> was added to the <see cref="GeoTree{TObj, TPos}"/> and was moved to the <paramref name="newPos"/>, or <b>false</b> if the <see cref="Geo{TObj, TPos}"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// If the <see cref="Geo{TObj, TPos}"/> is unique to this <see cref="GeoTree{TObj, TPos}"/> use <see cref="Move(int, TPos, int?)"/> or <see cref="Move(Geo{TObj, TPos}, TPos, int?)"/> for improved performance.
        /// </remarks>
        public bool Move(TPos curPos, TPos newPos, int? newLayer = null, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(curPos, layerMask);
            if (leaf != null)
            {
                MoveLeaf(leaf, newPos, newLayer);
                return true;
            }
            return false;
        }

        #endregion

        #region == Remove ==

        /// <summary>
        /// Removes the <see cref="Geo{TObj, TPos}"/> stored at by the specified <paramref name="key"/> from this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="key">The key of the <see cref="Geo{TObj, TPos}"/> that should be removed.</param>
        /// <returns><b>true</b> if the <see cref="Geo{TObj, TPos}"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> if the <see cref="Geo{TObj, TPos}"/> was not contained in this <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// <b>FASTER THAN:</b> <see cref="Remove(Geo{TObj, TPos})"/>, <see cref="Remove(TObj, TPos, uint)"/>.<br/>
        /// </remarks>
        public bool Remove(int key)
        {
            if (_leaves.TryGetValue(key, out var leaf))
            {
                // Detaching must happen before recycling, because RecycleNode clears the links
                // RemoveLeaf reads.
                RemoveLeaf(leaf);
                RecycleNode(leaf);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the specified <paramref name="geo"/> from this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="geo">The <see cref="Geo{TObj, TPos}"/> to remove.</param>
        /// <returns><b>true</b> if the <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> if the <paramref name="geo"/> was not contained in this <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// <b>SLOWER THAN:</b> <see cref="Remove(int)"/><br/>
        /// <b>FASTER THAN:</b> <see cref="Remove(TObj, TPos, uint)"/>.<br/>
        /// </remarks>
        public override bool Remove(Geo<TObj, TPos> geo)
        {
            var leaf = GetLeaf(geo);
            if (leaf != null)
            {
                RemoveLeaf(leaf);
                RecycleNode(leaf);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the specified <paramref name="obj"/> located at the specified <paramref name="pos"/> and in one of the specified layers from the <see cref="GeoTree{TObj, TPos}"/> and returns whether it was removed or not.
        /// </summary>
        /// <param name="obj">The object to be removed.</param>
        /// <param name="pos">The position the object to be removed is located at.</param>
        /// <param name="layer">The layers in which the specified <paramref name="obj"/> may be.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> was found and removed, or <b>false</b> if the <paramref name="obj"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// <b>SLOWER THAN:</b> <see cref="Remove(int)"/>, <see cref="Remove(Geo{TObj, TPos})"/>.
        /// </remarks>
        public bool Remove(TObj obj, TPos pos, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, pos, layerMask);
            if (leaf != null)
            {
                RemoveLeaf(leaf);
                RecycleNode(leaf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the specified <paramref name="obj"/> in one of the specified layers from the <see cref="GeoTree{TObj, TPos}"/> and returns whether it was removed or not.
        /// </summary>
        /// <param name="obj">The object to be removed.</param>
        /// <param name="layer">The layers in which the specified <paramref name="obj"/> may be.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> was found and removed, or <b>false</b> if the <paramref name="obj"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// <b>SLOWER THAN:</b> <see cref="Remove(int)"/>, <see cref="Remove(Geo{TObj, TPos})"/>, <see cref="Remove(TObj, TPos, uint)"/>.
        /// </remarks>
        public bool RemoveObject(TObj obj, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, layerMask);
            if (leaf != null)
            {
                RemoveLeaf(leaf);
                RecycleNode(leaf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the specified <paramref name="pos"/> in one of the specified layers from the <see cref="GeoTree{TObj, TPos}"/> and returns whether it was removed or not.
        /// </summary>
        /// <param name="pos">The position to be removed.</param>
        /// <param name="layer">The layers in which the specified <paramref name="pos"/> may be.</param>
        /// <returns><b>true</b> if the <paramref name="pos"/> was found and removed, or <b>false</b> if the <paramref name="pos"/> was not found in the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        /// <remarks>
        /// <b>SLOWER THAN:</b> <see cref="Remove(int)"/>, <see cref="Remove(Geo{TObj, TPos})"/>, <see cref="Remove(TObj, TPos, uint)"/>, <see cref="RemoveObject(TObj, uint)"/>.
        /// </remarks>
        public bool RemovePosition(TPos pos, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(pos, layerMask);
            if (leaf != null)
            {
                RemoveLeaf(leaf);
                RecycleNode(leaf);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes all <see cref="Geo{TObj, TPos}"/>s from this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        public override void Clear()
        {
            if (_root == null)
            {
                return;
            }

            // Every node, leaves and branches alike, goes back to the pool. Recycling a leaf also
            // removes its key, and _leaves is cleared afterwards as well.
            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!node.IsLeaf)
                {
                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }

                // The children have already been pushed, so clearing this node's links does not
                // lose them.
                RecycleNode(node);
            }

            _root = null;
            _leaves.Clear();
        }

        #endregion

        #region == Contains ==

        /// <summary>
        /// Determines whether the <see cref="GeoTree{TObj, TPos}"/> contains the <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="key"/>.
        /// </summary>
        /// <param name="key">The key of the <see cref="Geo{TObj, TPos}"/> to locate.</param>
        /// <returns><b>true</b> if the <see cref="Geo{TObj, TPos}"/> is found in the <see cref="GeoTree{TObj, TPos}"/>; otherwise, <b>false</b>.</returns>
        public bool Contains(int key)
        {
            return _leaves.ContainsKey(key);
        }

        /// <summary>
        /// Determines whether the <see cref="GeoTree{TObj, TPos}"/> contains the specified <paramref name="geo"/>.
        /// </summary>
        /// <param name="geo">The <see cref="Geo{TObj, TPos}"/> to locate in the <see cref="GeoTree{TObj, TPos}"/>.</param>
        /// <returns><b>true</b> if the <paramref name="geo"/> is found in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public override bool Contains(Geo<TObj, TPos> geo)
        {
            return GetLeaf(geo) != null;
        }

        /// <summary>
        /// Determines whether the <see cref="GeoTree{TObj, TPos}"/> contains the specified <paramref name="obj"/> at the specified <paramref name="pos"/> and found on the specified <paramref name="layer"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Geo{TObj, TPos}.Object"/> to locate.</param>
        /// <param name="pos">The <see cref="Geo{TObj, TPos}.Position"/> of the <see cref="Geo{TObj, TPos}"/> to locate.</param>
        /// <param name="layer">The <see cref="Geo{TObj, TPos}.Layer"/> the <see cref="Geo{TObj, TPos}"/> to locate is on.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> located at the specified <paramref name="pos"/> and on the specified <paramref name="layer"/> is found in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool Contains(TObj obj, TPos pos, uint layerMask = uint.MaxValue)
        {
            return GetLeaf(obj, pos, layerMask) != null;
        }

        /// <summary>
        /// Determines whether the <see cref="GeoTree{TObj, TPos}"/> contains the specified <paramref name="obj"/> on any of the specified <paramref name="layer"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Geo{TObj, TPos}.Object"/> to locate.</param>
        /// <param name="layer">The layers the <paramref name="obj"/> could be on.</param>
        /// <returns><b>true</b> if the <paramref name="obj"/> is found on any of the specified <paramref name="layer"/> in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool ContainsObject(TObj obj, uint layerMask = uint.MaxValue)
        {
            return GetLeaf(obj, layerMask) != null;
        }

        /// <summary>
        /// Determines whether the <see cref="GeoTree{TObj, TPos}"/> contains a <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="pos"/> on any of the specified <paramref name="layer"/>.
        /// </summary>
        /// <param name="key">The <see cref="Geo{TObj, TPos}.Position"/> to locate.</param>
        /// <param name="layer">The layers the <paramref name="pos"/> could be on.</param>
        /// <returns><b>true</b> if a <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="pos"/> is found on any of the specified <paramref name="layer"/> in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool ContainsPosition(TPos pos, uint layerMask = uint.MaxValue)
        {
            return GetLeaf(pos, layerMask) != null;
        }

        #endregion

        #region == TryGet ==

        /// <summary>
        /// Retrieves the <see cref="Geo{TObj, TPos}"/> located at the specified <paramref name="key"/> and returns whether it is located in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="key">The key to check for.</param>
        /// <param name="geo">When this method returns, contains the <see cref="Geo{TObj, TPos}"/> stored at the <paramref name="key"/>, if the <paramref name="key"/> is found, otherwise, the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the <paramref name="key"/> is found in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool TryGet(int key, out Geo<TObj, TPos> geo)
        {
            if (_leaves.TryGetValue(key, out var leaf))
            {
                geo = leaf.Geo;
                return true;
            }

            geo = default;
            return false;
        }

        /// <summary>
        /// Retrieves the <see cref="Geo{TObj, TPos}.Object"/> located at the specified <paramref name="key"/> and returns whether it is located in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="key">The key to check for.</param>
        /// <param name="obj">When this method returns, contains the <see cref="Geo{TObj, TPos}.Object"/> stored at the <paramref name="key"/>, if the <paramref name="key"/> is found, otherwise, the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the <paramref name="key"/> is found in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool TryGet(int key, out TObj obj)
        {
            if (_leaves.TryGetValue(key, out var leaf))
            {
                obj = leaf.Geo.Object;
                return true;
            }

            obj = default;
            return false;
        }

        /// <summary>
        /// Retrieves the <see cref="Geo{TObj, TPos}.Position"/> located at the specified <paramref name="key"/> and returns whether it is located in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="key">The key to check for.</param>
        /// <param name="pos">When this method returns, contains the <see cref="Geo{TObj, TPos}.Position"/> stored at the <paramref name="key"/>, if the <paramref name="key"/> is found, otherwise, the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the <paramref name="key"/> is found in the <see cref="GeoTree{TObj, TPos}"/>, or <b>false</b> otherwise.</returns>
        public bool TryGet(int key, out TPos pos)
        {
            if (_leaves.TryGetValue(key, out var leaf))
            {
                pos = leaf.Geo.Position;
                return true;
            }

            pos = default;
            return false;
        }

        #endregion

        #region == GetKey ==

        /// <summary>
        /// Retrieves the key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="geo">The geo to retrieve the key of.</param>
        /// <returns>The key of the specified <paramref name="geo"/>, with which it can be found again at a later date.</returns>
        /// <exception cref="InvalidOperationException">The specified <paramref name="geo"/> could not be found in this <see cref="GeoTree{TObj, TPos}"/>.</exception>
        public int GetKey(Geo<TObj, TPos> geo)
        {
            var leaf = GetLeaf(geo);
            if (leaf != null)
            {
                return leaf.Key;
            }
            else
            {
                throw new InvalidOperationException("The specified Geo was not found in the GeoTree.");
            }
        }

        /// <summary>
        /// Retrieves the Key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="obj">The object to retrieve the key of.</param>
        /// <param name="pos">The position the object to retrieve the key of can be found at.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="obj"/> and <paramref name="pos"/>.</param>
        /// <returns>The key of the specified <paramref name="geo"/>, with which it can be found again at a later date.</returns>
        /// <exception cref="InvalidOperationException">The specified <paramref name="geo"/> could not be found in this <see cref="GeoTree{TObj, TPos}"/>.</exception>
        public int GetKey(TObj obj, TPos pos, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, pos, layerMask);
            if (leaf != null)
            {
                return leaf.Key;
            }
            else
            {
                throw new InvalidOperationException("The specified Geo was not found in the GeoTree.");
            }
        }

        /// <summary>
        /// Retrieves the Key of the specified <paramref name="obj"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="obj">The object to retrieve the key of.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="obj"/>.</param>
        /// <returns>The key of the specified <paramref name="geo"/>, with which it can be found again at a later date.</returns>
        /// <exception cref="InvalidOperationException">The specified <paramref name="geo"/> could not be found in this <see cref="GeoTree{TObj, TPos}"/>.</exception>
        public int GetKey(TObj obj, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, layerMask);
            if (leaf != null)
            {
                return leaf.Key;
            }
            else
            {
                throw new InvalidOperationException("The specified Geo was not found in the GeoTree.");
            }
        }

        /// <summary>
        /// Retrieves the Key of the specified <paramref name="pos"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="pos">The position to retrieve the key of.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="pos"/>.</param>
        /// <returns>The key of the specified <paramref name="geo"/>, with which it can be found again at a later date.</returns>
        /// <exception cref="InvalidOperationException">The specified <paramref name="geo"/> could not be found in this <see cref="GeoTree{TObj, TPos}"/>.</exception>
        public int GetKey(TPos pos, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(pos, layerMask);
            if (leaf != null)
            {
                return leaf.Key;
            }
            else
            {
                throw new InvalidOperationException("The specified Geo was not found in the GeoTree.");
            }
        }

        /// <summary>
        /// Attempts to retrieve the key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and returns whether the <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="geo">The geo to retrieve the key of.</param>
        /// <param name="key">When this method returns, contains the key of the specified <paramref name="geo"/>, if it is contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, if it is not contained, contains the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the specified <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, <b>false</b>, passing the default value of the <see cref="int"/> type with <paramref name="key"/>.</returns>
        public bool TryGetKey(Geo<TObj, TPos> geo, out int key)
        {
            var leaf = GetLeaf(geo);
            if (leaf != null)
            {
                key = leaf.Key;
                return true;
            }
            else
            {
                key = default;
                return false;
            }
        }

        /// <summary>
        /// Attempts to retrieve the key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and returns whether the <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="geo">The geo to retrieve the key of.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="geo"/>.</param>
        /// <param name="key">When this method returns, contains the key of the specified <paramref name="geo"/>, if it is contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, if it is not contained, contains the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the specified <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, <b>false</b>, passing the default value of the <see cref="int"/> type with <paramref name="key"/>.</returns>
        public bool TryGetKey(TObj obj, TPos pos, out int key, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, pos, layerMask);
            if (leaf != null)
            {
                key = leaf.Key;
                return true;
            }
            else
            {
                key = default;
                return false;
            }
        }

        /// <summary>
        /// Attempts to retrieve the key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and returns whether the <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="geo">The geo to retrieve the key of.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="geo"/>.</param>
        /// <param name="key">When this method returns, contains the key of the specified <paramref name="geo"/>, if it is contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, if it is not contained, contains the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the specified <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, <b>false</b>, passing the default value of the <see cref="int"/> type with <paramref name="key"/>.</returns>
        public bool TryGetKey(TObj obj, out int key, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(obj, layerMask);
            if (leaf != null)
            {
                key = leaf.Key;
                return true;
            }
            else
            {
                key = default;
                return false;
            }
        }

        /// <summary>
        /// Attempts to retrieve the key of the specified <paramref name="geo"/>, found in this <see cref="GeoTree{TObj, TPos}"/> and returns whether the <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/> or not.
        /// </summary>
        /// <param name="geo">The geo to retrieve the key of.</param>
        /// <param name="layerMask">All the layers we could search in to find the <paramref name="geo"/>.</param>
        /// <param name="key">When this method returns, contains the key of the specified <paramref name="geo"/>, if it is contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, if it is not contained, contains the default value. This parameter is passed uninitialized.</param>
        /// <returns><b>true</b> if the specified <paramref name="geo"/> was contained in this <see cref="GeoTree{TObj, TPos}"/>, otherwise, <b>false</b>, passing the default value of the <see cref="int"/> type with <paramref name="key"/>.</returns>
        public bool TryGetKey(TPos pos, out int key, uint layerMask = uint.MaxValue)
        {
            var leaf = GetLeaf(pos, layerMask);
            if (leaf != null)
            {
                key = leaf.Key;
                return true;
            }
            else
            {
                key = default;
                return false;
            }
        }

        #endregion

        #region == Enumeration ==

        /// <summary>
        /// Returns an enumerator that iterates through the <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <returns>An enumerator for the <see cref="GeoTree{TObj, TPos}"/>.</returns>
        public override IEnumerator<Geo<TObj, TPos>> GetEnumerator()
        {
            // Enumeration follows the dictionary's order, not the tree's order, and ignores
            // layers.
            return _leaves.Values.Select((leaf) => leaf.Geo).GetEnumerator();
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{Geo{TObj, TPos}}"/> containing all the <see cref="Geo{TObj, TPos}"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns></returns>
        public IEnumerable<Geo<TObj, TPos>> GetGeos(uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                // This is a lazy recursive iterator, so the tree must not change while its results
                // are enumerated.
                return _root.GetAllGeos(layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all the <see cref="Geo{TObj, TPos}"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>, on one of the specified <paramref name="layerMask"/>, to the specified <paramref name="geos"/> collection.
        /// </summary>
        /// <param name="geos">The collection to add all the <see cref="Geo{TObj, TPos}"/>s stored in this <see cref="GeoTree{TObj, TPos}"/> to.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        public void GetGeos(ICollection<Geo<TObj, TPos>> geos, uint layerMask = uint.MaxValue)
        {
            if (geos == null)
            {
                throw new ArgumentNullException(nameof(geos));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // A node whose mask shares no layer with the request is skipped together with its
                // whole subtree.
                if (node.MatchesLayerMask(layerMask))
                {
                    if (node.IsLeaf)
                    {
                        geos.Add(node.Geo);
                    }
                    else
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{TObj}"/> containing all the <see cref="Geo{TObj, TPos}.Object"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns></returns>
        public IEnumerable<TObj> GetObjects(uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.GetAllObjects(layerMask);
            }
            else
            {
                return Enumerable.Empty<TObj>();
            }
        }

        /// <summary>
        /// Adds all the <see cref="Geo{TObj, TPos}.Object"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>, on one of the specified <paramref name="layerMask"/>, to the specified <paramref name="objects"/> collection.
        /// </summary>
        /// <param name="objects">The collection to add all the <see cref="Geo{TObj, TPos}.Object"/>s stored in this <see cref="GeoTree{TObj, TPos}"/> to.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        public void GetObjects(ICollection<TObj> objects, uint layerMask = uint.MaxValue)
        {
            if (objects == null)
            {
                throw new ArgumentNullException(nameof(objects));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (node.IsLeaf)
                    {
                        objects.Add(node.Geo.Object);
                    }
                    else
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{TObj}"/> containing all the <see cref="Geo{TObj, TPos}.Position"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns></returns>
        public IEnumerable<TPos> GetPositions(uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.GetAllPositions(layerMask);
            }
            else
            {
                return Enumerable.Empty<TPos>();
            }
        }

        /// <summary>
        /// Adds all the <see cref="Geo{TObj, TPos}.Position"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>, on one of the specified <paramref name="layerMask"/>, to the specified <paramref name="positions"/> collection.
        /// </summary>
        /// <param name="positions">The collection to add all the <see cref="Geo{TObj, TPos}.Position"/>s stored in this <see cref="GeoTree{TObj, TPos}"/> to.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        public void GetPositions(ICollection<TPos> positions, uint layerMask = uint.MaxValue)
        {
            if (positions == null)
            {
                throw new ArgumentNullException(nameof(positions));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (node.IsLeaf)
                    {
                        positions.Add(node.Geo.Position);
                    }
                    else
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an <see cref="IEnumerable{int}"/> containing all the Key's to the <see cref="Geo{TObj, TPos}"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>.
        /// </summary>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns></returns>
        public IEnumerable<int> GetKeys(uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.GetAllKeys(layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Adds all the Key's to the <see cref="Geo{TObj, TPos}"/>s currently in this <see cref="GeoTree{TObj, TPos}"/>, on one of the specified <paramref name="layerMask"/>, to the specified <paramref name="keys"/> collection.
        /// </summary>
        /// <param name="keys">The collection to add all the Key's to the <see cref="Geo{TObj, TPos}"/>s stored in this <see cref="GeoTree{TObj, TPos}"/> to.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        public void GetKeys(ICollection<int> keys, uint layerMask = uint.MaxValue)
        {
            if (keys == null)
            {
                throw new ArgumentNullException(nameof(keys));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (node.IsLeaf)
                    {
                        keys.Add(node.Key);
                    }
                    else
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        #endregion

        #region == Find ==

        #region == FindAt ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that at the <paramref name="search"/> position on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes in the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindAt(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindAt(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all <see cref="Geo{TObj, TPos}"/> boxes that at the <paramref name="search"/> position on one of the specified <paramref name="layerMask"/> to the specified <paramref name="found"/> collection.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="found">The collection to add the found <see cref="Geo{TObj, TPos}"/> to.</param>
        public void FindAt(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // An entry at the search shape must lie inside every enclosing box, so any box
                // that does not contain the search shape is pruned.
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        // Leaf boxes are padded, so the box test is coarse, and the exact equality
                        // test on the position decides the match.
                        if (_posTester.SearchEqualsPos(search, node.Geo.Position))
                        {
                            found.Add(node.Geo);
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        /// <summary>
        /// Returns whether there is one or more <see cref="Geo{TObj, TPos}"/>s at the <paramref name="search"/> position on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape.</returns>
        public bool HasAt(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        if (_posTester.SearchEqualsPos(search, node.Geo.Position))
                        {
                            return true;
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> at the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysAt(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysAt(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> at the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s at.</param>
        /// <param name="found">The collection that should be added to to contain the found keys located at the specified <paramref name="search"/> shape.</param>
        public void FindKeysAt(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        if (_posTester.SearchEqualsPos(search, node.Geo.Position))
                        {
                            found.Add(node.Key);
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        #endregion

        #region == FindWithin ==

        /// <summary>
        /// Retrieves all Geo boxes that are within the <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes in the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindWithin(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindWithin(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all Geo boxes that are within the <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/> to the specified collection.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="found">The collection to add the boxes in the specified <paramref name="search"/> region to.</param>
        public void FindWithin(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    // If the search shape fully holds this box, every leaf under it qualifies
                    // without testing its shape. The inner loop drains only the nodes pushed from
                    // here, which are those above count, and applies just the layer filter.
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        // Records the stack height so the inner loop stops exactly when this
                        // subtree is exhausted. Nodes that were already queued below this height
                        // are left for the outer loop.
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Geo);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchContainsPos(search, node.Geo.Position))
                            {
                                found.Add(node.Geo);
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether any Geo boxes are within the <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s within the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s within the specified <paramref name="search"/> shape.</returns>
        public bool HasWithin(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    return true;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchContainsPos(search, node.Geo.Position))
                            {
                                return true;
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> within the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/> within the specified <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysWithin(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysWithin(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> within the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="found">The collection that should be added to to contain the found keys within the specified <paramref name="search"/> shape.</param>
        public void FindKeysWithin(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Key);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchContainsPos(search, node.Geo.Position))
                            {
                                found.Add(node.Key);
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        #endregion

        #region == FindContains ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that contain the <paramref name="search"/> position and are all located on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The region to find boxes that contain it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes that contain the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindContains(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindContains(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all Geo boxes that contain the <paramref name="search"/> position and are all located on one of the specified <paramref name="layerMask"/> to the specified collection.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> region.</param>
        /// <param name="found">The collection to add the boxes that contain the specified <paramref name="search"/> region to.</param>
        public void FindContains(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        // The shape must contain the search shape. The padded box check above only
                        // prunes.
                        if (_posTester.PosContainsSearch(node.Geo.Position, search))
                        {
                            found.Add(node.Geo);
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        /// <summary>
        /// Returns whether any <see cref="Geo{TObj, TPos}"/>s are located at the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> region.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> shape.</returns>
        public bool HasContains(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        if (_posTester.PosContainsSearch(node.Geo.Position, search))
                        {
                            return true;
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysContains(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysContains(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain it.</param>
        /// <param name="found">The collection that should be added to to contain the found keys of the <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> shape.</param>
        public void FindKeysContains(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        if (_posTester.PosContainsSearch(node.Geo.Position, search))
                        {
                            found.Add(node.Key);
                        }
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        #endregion

        #region == FindIntersectsWith ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that intersects the <paramref name="search"/> position and is found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The region to find boxes that intersect it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes that intersect the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindIntersectsWith(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindIntersectsWith(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Sums a count over the entries that intersect the shape.
        /// </summary>
        public int CountIntersectsWith(I2DShape search, uint layerMask, Func<Geo<TObj, TPos>, int> count)
        {
            var total = 0;
            foreach (var geo in FindIntersectsWith(search, layerMask))
            {
                total += count(geo);
            }
            return total;
        }

        /// <summary>
        /// Adds all <see cref="Geo{TObj, TPos}"/> boxes that intersect the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/> to the specified collection.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that intersect it.</param>
        /// <param name="found">The collection to add the boxes that intersect the specified <paramref name="search"/> region to.</param>
        public void FindIntersectsWith(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Geo);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchIntersectsWithPos(search, node.Geo.Position))
                            {
                                found.Add(node.Geo);
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether any <see cref="Geo{TObj, TPos}"/>s are located that intersect the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that intersect it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s that intersect the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s that intersect the specified <paramref name="search"/> shape.</returns>
        public bool HasIntersectsWith(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    return true;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchIntersectsWithPos(search, node.Geo.Position))
                            {
                                return true;
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that container it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysIntersectsWith(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysIntersectsWith(search, _posTester, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that container it.</param>
        /// <param name="found">The collection that should be added to to contain the found keys of the <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> shape.</param>
        public void FindKeysIntersectsWith(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Key);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            if (_posTester.SearchIntersectsWithPos(search, node.Geo.Position))
                            {
                                found.Add(node.Key);
                            }
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        #endregion

        #region == Approximate FindAt ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that at the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes in the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindAtApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindAtApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all <see cref="Geo{TObj, TPos}"/> boxes that at the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/> to the specified <paramref name="found"/> collection, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="found">The collection to add the found <see cref="Geo{TObj, TPos}"/> to.</param>
        public void FindAtApproximate(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // Approximate: the leaf is reported when its padded box contains the search shape,
                // with no equality test on the position itself.
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        found.Add(node.Geo);
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        /// <summary>
        /// Returns whether there is one or more <see cref="Geo{TObj, TPos}"/>s at the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The region to find boxes at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape.</returns>
        public bool HasAtApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        return true;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> at the specified <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s at.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s located at the specified <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysAtApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysAtApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> at the specified <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s at.</param>
        /// <param name="found">The collection that should be added to to contain the found keys located at the specified <paramref name="search"/> shape.</param>
        public void FindKeysAtApproximate(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        found.Add(node.Key);
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        #endregion

        #region == FindWithin ==

        /// <summary>
        /// Retrieves all Geo boxes that are within the <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes in the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindWithinApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindWithinApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all Geo boxes that are within the <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/> to the specified collection, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="found">The collection to add the boxes in the specified <paramref name="search"/> region to.</param>
        public void FindWithinApproximate(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Geo);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds) && !node.IsLeaf)
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether any Geo boxes are within the <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s within the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s within the specified <paramref name="search"/> shape.</returns>
        public bool HasWithinApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    return true;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds) && !node.IsLeaf)
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> within the specified <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s within the specified <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysWithinApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysWithinApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/> within the specified <paramref name="search"/> shape and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s within.</param>
        /// <param name="found">The collection that should be added to to contain the found keys within the specified <paramref name="search"/> shape.</param>
        public void FindKeysWithinApproximate(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Key);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds) && !node.IsLeaf)
                    {
                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        #endregion

        #region == FindContains ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that contain the <paramref name="search"/> position and are all located on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the Geos, not the shapes themselves.
        /// </summary>
        /// <param name="search">The region to find boxes that contain it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes that contain the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindContainsApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindContainsApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all Geo boxes that contain the <paramref name="search"/> position and are all located on one of the specified <paramref name="layerMask"/> to the specified collection, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> region.</param>
        /// <param name="found">The collection to add the <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> region to.</param>
        public void FindContainsApproximate(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        found.Add(node.Geo);
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        /// <summary>
        /// Returns whether any <see cref="Geo{TObj, TPos}"/>s are located at the <paramref name="search"/> position and are all found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> region.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> shape, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s that contain the specified <paramref name="search"/> shape.</returns>
        public bool HasContainsApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        return true;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysContainsApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysContainsApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that contain it.</param>
        /// <param name="found">The collection that should be added to to contain the found keys of the <see cref="Geo{TObj, TPos}"/>s that contain the <paramref name="search"/> shape.</param>
        public void FindKeysContainsApproximate(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && _boundsTester.PosContainsSearch(node.Bounds, search))
                {
                    if (node.IsLeaf)
                    {
                        found.Add(node.Key);
                        continue;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }
        }

        #endregion

        #region == FindIntersectsWith ==

        /// <summary>
        /// Retrieves all <see cref="Geo{TObj, TPos}"/> boxes that intersect the <paramref name="search"/> position and are located on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The region to find boxes that intersect it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>All the boxes that intersect the specified <paramref name="search"/> region.</returns>
        public IEnumerable<Geo<TObj, TPos>> FindIntersectsWithApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindIntersectsWithApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<Geo<TObj, TPos>>();
            }
        }

        /// <summary>
        /// Adds all <see cref="Geo{TObj, TPos}"/> boxes that intersect the <paramref name="search"/> position and are located on one of the specified <paramref name="layerMask"/> to the specified collection, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that intersect it.</param>
        /// <param name="found">The collection to add the boxes that intersect the specified <paramref name="search"/> region to.</param>
        public void FindIntersectsWithApproximate(I2DShape search, ICollection<Geo<TObj, TPos>> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Geo);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        // Approximate: any leaf whose padded box overlaps the search shape is
                        // reported, even if its actual shape does not touch it.
                        if (node.IsLeaf)
                        {
                            found.Add(node.Geo);
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether any <see cref="Geo{TObj, TPos}"/>s are located that intersect the <paramref name="search"/> position and are all located on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that intersect it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns><b>true</b> if there are any <see cref="Geo{TObj, TPos}"/>s that intersect the specified <paramref name="search"/> region, or <b>false</b> if there are no <see cref="Geo{TObj, TPos}"/>s that intersect the specified <paramref name="search"/> region.</returns>
        public bool HasIntersectsWithApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root == null)
            {
                return false;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    return true;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            return true;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> position and are found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that container it.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The keys of the <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> shape.</returns>
        public IEnumerable<int> FindKeysIntersectsWithApproximate(I2DShape search, uint layerMask = uint.MaxValue)
        {
            if (_root != null)
            {
                return _root.FindKeysIntersectsWithApproximate(search, _boundsTester, layerMask);
            }
            else
            {
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Finds the key of all <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> position and found on one of the specified <paramref name="layerMask"/>, but only searches the axis-aligned-bounding-boxes of the <see cref="Geo{TObj, TPos}"/>s, not the shapes themselves.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s that container it.</param>
        /// <param name="found">The collection that should be added to to contain the found keys of the <see cref="Geo{TObj, TPos}"/>s that intersect the <paramref name="search"/> shape.</param>
        public void FindKeysIntersectsWithApproximate(I2DShape search, ICollection<int> found, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null)
            {
                return;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    if (_boundsTester.SearchContainsPos(search, node.Bounds))
                    {
                        var count = stack.Count;
                        stack.Push(node);
                        while (stack.Count > count)
                        {
                            node = stack.Pop();
                            if (node.MatchesLayerMask(layerMask))
                            {
                                if (node.IsLeaf)
                                {
                                    found.Add(node.Key);
                                    continue;
                                }

                                stack.Push(node.Child1);
                                stack.Push(node.Child2);
                            }
                        }
                    }
                    else if (_boundsTester.SearchIntersectsWithPos(search, node.Bounds))
                    {
                        if (node.IsLeaf)
                        {
                            found.Add(node.Key);
                            continue;
                        }

                        stack.Push(node.Child1);
                        stack.Push(node.Child2);
                    }
                }
            }
        }

        #endregion

        #endregion

        #region == FindClosest ==

        /// <summary>
        /// Attempts to find a single <see cref="Geo{TObj, TPos}"/> closest to the specified <paramref name="search"/> shape on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s near.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The located <see cref="Geo{TObj, TPos}"/> nearest to the <paramref name="search"/> shape and its distance from the <paramref name="search"/> shape.</returns>
        public (Geo<TObj, TPos>, float)? FindSingleClosest(I2DShape search, uint layerMask = uint.MaxValue)
        {
            // A root whose mask shares no bit with the request means no entry is on the requested
            // layers.
            if (_root == null || !_root.MatchesLayerMask(layerMask))
            {
                return null;
            }

            // Best-first search: nodes are kept in a min-queue by squared distance. When the first
            // leaf is dequeued, no remaining branch can hold anything closer.
            using var queue = TempMinQueue<(Node, float)>.Alloc(s_closestComparer);
            queue.Enqueue((_root, GetSqrDist(_root, search)));

            while (queue.Count > 0)
            {
                var (node, distance) = queue.Dequeue();
                if (node.IsLeaf)
                {
                    // Distances are kept squared while comparing and only converted with a square
                    // root when returned.
                    return (node.Geo, Mathx.Sqrt(distance));
                }

                // Children whose layer mask shares no bit with the requested mask are not
                // enqueued, so their subtrees are never measured.
                if (node.Child1.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child1, GetSqrDist(node.Child1, search)));
                }

                if (node.Child2.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child2, GetSqrDist(node.Child2, search)));
                }
            }

            return null;
        }

        /// <summary>
        /// Attempts to find all <see cref="Geo{TObj, TPos}"/>s that are located near the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s near.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        /// <returns>The located <see cref="Geo{TObj, TPos}"/>s near the <paramref name="search"/> shape and their distances from the <paramref name="search"/> shape.</returns>
        public IEnumerable<(Geo<TObj, TPos>, float)> FindClosest(I2DShape search, uint layerMask = uint.MaxValue)
        {
            // This is a lazy iterator, so the tree must not change while it is enumerated. The
            // pooled queue is only released when enumeration finishes or the enumerator is
            // disposed.
            if (_root == null || !_root.MatchesLayerMask(layerMask))
            {
                yield break;
            }

            using var queue = TempMinQueue<(Node, float)>.Alloc(s_closestComparer);
            queue.Enqueue((_root, GetSqrDist(_root, search)));

            while (queue.Count > 0)
            {
                var (node, distance) = queue.Dequeue();
                if (node.IsLeaf)
                {
                    // Entries come out in non-decreasing distance order, for the same reason as in
                    // FindSingleClosest.
                    yield return (node.Geo, Mathx.Sqrt(distance));
                    continue;
                }

                if (node.Child1.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child1, GetSqrDist(node.Child1, search)));
                }

                if (node.Child2.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child2, GetSqrDist(node.Child2, search)));
                }
            }
        }

        /// <summary>
        /// Finds a number of <see cref="Geo{TObj, TPos}"/>s that are located near to the specified <paramref name="search"/> shape and on one of the specified <paramref name="layerMask"/>.
        /// </summary>
        /// <param name="search">The shape to find <see cref="Geo{TObj, TPos}"/>s near.</param>
        /// <param name="found">The located <see cref="Geo{TObj, TPos}"/>s near to the <paramref name="search"/> shape and their distances from the <paramref name="search"/> shape.</param>
        /// <param name="maxToFind">The maximum number of <see cref="Geo{TObj, TPos}"/> to attempt to find.</param>
        /// <param name="layerMask">Which layers to search for the <see cref="Geo{TObj, TPos}"/>s.</param>
        public void FindClosest(I2DShape search, ICollection<(Geo<TObj, TPos>, float)> found, int maxToFind = int.MaxValue, uint layerMask = uint.MaxValue)
        {
            if (found == null)
            {
                throw new ArgumentNullException(nameof(found));
            }

            if (_root == null || !_root.MatchesLayerMask(layerMask))
            {
                return;
            }

            using var queue = TempMinQueue<(Node, float)>.Alloc(s_closestComparer);
            queue.Enqueue((_root, GetSqrDist(_root, search)));
            // Stops after maxToFind leaves have been added. A value of 0 or less adds nothing.
            while (queue.Count > 0 && maxToFind > 0)
            {
                var (node, distance) = queue.Dequeue();
                if (node.IsLeaf)
                {
                    found.Add((node.Geo, Mathx.Sqrt(distance)));
                    maxToFind--;
                    continue;
                }

                if (node.Child1.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child1, GetSqrDist(node.Child1, search)));
                }

                if (node.Child2.MatchesLayerMask(layerMask))
                {
                    queue.Enqueue((node.Child2, GetSqrDist(node.Child2, search)));
                }
            }
        }

        #endregion

        #region == INTERNAL ==

        /// <summary>
        /// Inserts a leaf using a greedy descent on a perimeter-based cost. At each branch it
        /// compares pairing the leaf with the whole branch against descending into either child,
        /// and stops at the first branch where pairing is cheaper than both children. Perimeter
        /// stands in for surface area here. The tree is only valid again after the WalkUpAndFix
        /// call at the end.
        /// </summary>
        private void AddLeaf(Node leaf)
        {
            if (_root == null)
            {
                _root = leaf;
                return;
            }

            var boundBox = leaf.Bounds;
            var branch = _root;

            while (!branch.IsLeaf)
            {
                var child1 = branch.Child1;
                var child2 = branch.Child2;

                var branchRect = branch.Bounds;
                var branchArea = branchRect.Perimeter;

                var combinedRect = Rect.BoundRects(branchRect, boundBox);
                var combinedArea = combinedRect.Perimeter;

                // Cost of making a new parent above this branch: twice the perimeter of the branch
                // grown to enclose the leaf. For example, a branch perimeter of 10 that grows to
                // 14 gives cost 28.
                var cost = 2f * combinedArea;
                // The growth every ancestor pays if the leaf is placed anywhere below this branch.
                // In the same example, 2 * (14 - 10) = 8.
                var traverseCost = 2f * (combinedArea - branchArea);

                // A leaf child would gain a new parent, so it pays its full enlarged perimeter. A
                // branch child only pays for how much its box grows. For example, a leaf child
                // whose box with the new leaf has perimeter 12 costs 12 + 8 = 20, which is below
                // 28, so the descent continues.
                var cost1 = child1.IsLeaf
                    ? Rect.BoundRects(boundBox, child1.Bounds).Perimeter + traverseCost
                    : Rect.BoundRects(boundBox, child1.Bounds).Perimeter - child1.Bounds.Perimeter + traverseCost;

                var cost2 = child2.IsLeaf
                    ? Rect.BoundRects(boundBox, child2.Bounds).Perimeter + traverseCost
                    : Rect.BoundRects(boundBox, child2.Bounds).Perimeter - child2.Bounds.Perimeter + traverseCost;

                // Ties do not stop the descent. The branch is kept only when pairing here is
                // strictly cheaper than both children.
                if (cost < cost1 && cost < cost2)
                {
                    break;
                }

                // When cost1 equals cost2 the descent goes to Child2.
                if (cost1 < cost2)
                {
                    branch = child1;
                }
                else
                {
                    branch = child2;
                }
            }

            // The loop always ends on a node, which may be a leaf, that becomes the sibling of the
            // new leaf under a freshly allocated parent. AllocateNode sets both children's Parent
            // to that new parent.
            var sibling = branch;
            var oldParent = sibling.Parent;
            var newParent = AllocateNode(sibling, leaf);
            newParent.Parent = oldParent;

            if (oldParent != null)
            {
                if (oldParent.Child1 == sibling)
                {
                    oldParent.Child1 = newParent;
                }
                else
                {
                    oldParent.Child2 = newParent;
                }
            }
            else
            {
                _root = newParent;
            }

            // Starting from the new parent, every ancestor's bounds, layer mask and height are
            // recomputed, and rotations are applied where needed. Skipping this would leave
            // ancestor boxes that do not enclose the new leaf, and queries would prune it away.
            WalkUpAndFix(leaf.Parent);
        }

        /// <summary>
        /// Updates the position and, optionally, the layer in place. The leaf is only reinserted
        /// when its layer bit changes or the new position no longer fits its padded bounds. Small
        /// moves inside the padding therefore cost no tree work.
        /// </summary>
        private void MoveLeaf(Node leaf, TPos newPos, int? newLayer)
        {
            leaf.Geo.Position = newPos;
            if (newLayer.HasValue)
            {
                leaf.Geo.Layer = newLayer.Value;
            }
            // The layer becomes a single bit, 1u << layer. C# masks the shift count to five bits,
            // so for example layer 33 maps to the same bit as layer 1.
            var newLayerMask = newLayer.HasValue ? (uint?)(1u << newLayer.Value) : null;
            var layerMask = newLayerMask.HasValue ? newLayerMask.GetValueOrDefault() : leaf.LayerMask;
            // The padding from GetLeafBounds is what makes the ContainedBy check succeed for small
            // moves. A layer change always forces a reinsert, because ancestor masks must be
            // rebuilt.
            if (leaf.LayerMask != layerMask || !newPos.ContainedBy(leaf.Bounds))
            {
                // The leaf must be detached before its bounds change, so that RemoveLeaf works on
                // the tree as it was built. The key and the _leaves entry stay the same.
                RemoveLeaf(leaf);
                leaf.Bounds = GetLeafBounds(newPos, _posTester, BoundsInflate);
                leaf.LayerMask = layerMask;
                AddLeaf(leaf);
            }
        }

        /// <summary>
        /// Detaches a leaf by replacing its parent with its sibling. The parent node is recycled
        /// here. The leaf itself is not recycled and stays in _leaves, so callers decide whether to
        /// recycle it or reinsert it.
        /// </summary>
        private void RemoveLeaf(Node leaf)
        {
            // The root is a leaf only when it is the single entry, so the tree becomes empty.
            if (leaf == _root)
            {
                _root = null;
                return;
            }

            var parent = leaf.Parent;
            var grandParent = parent.Parent;

            Node sibling;
            if (parent.Child1 == leaf)
            {
                sibling = parent.Child2;
            }
            else
            {
                sibling = parent.Child1;
            }

            if (grandParent != null)
            {
                if (grandParent.Child1 == parent)
                {
                    grandParent.Child1 = sibling;
                }
                else
                {
                    grandParent.Child2 = sibling;
                }

                sibling.Parent = grandParent;
                RecycleNode(parent);

                // Ancestors above the removed parent still hold the old bounds, height and mask,
                // and are refreshed from the grandparent upward.
                WalkUpAndFix(grandParent);
            }
            else
            {
                // With no grandparent, the sibling becomes the new root and needs no fixing, since
                // its own data is still correct.
                _root = sibling;
                sibling.Parent = null;
                RecycleNode(parent);
            }
        }

        /// <summary>
        /// Walks from a node to the root, balancing each node first. Balance may return a different
        /// node that now sits in this position, and the fix-up and the climb continue from that
        /// returned node. Every node passed in must be a branch, because its children are read.
        /// </summary>
        private void WalkUpAndFix(Node node)
        {
            while (node != null)
            {
                node = Balance(node);

                var child1 = node.Child1;
                var child2 = node.Child2;

                // A parent's height is one more than its taller child, with leaves at height 0.
                // Its bounds enclose both children, and its layer mask is the union of theirs.
                // Queries rely on these three aggregates to prune subtrees.
                node.Height = Mathx.Max(child1.Height, child2.Height) + 1;
                node.Bounds = Rect.BoundRects(child1.Bounds, child2.Bounds);
                node.LayerMask = child1.LayerMask | child2.LayerMask;
                node = node.Parent;
            }
        }

        /// <summary>
        /// Performs an AVL-style single rotation when the children's heights differ by more than 1.
        /// The taller child is lifted into a's place, and a takes that child's shorter grandchild.
        /// The node now in a's position is returned so that WalkUpAndFix continues from it.
        /// </summary>
        private Node Balance(Node a)
        {
            // Nodes of height 0 or 1 cannot be out of balance by more than 1.
            if (a.IsLeaf || a.Height < 2)
            {
                return a;
            }

            var child1 = a.Child1;
            var child2 = a.Child2;

            // Positive means Child2 is taller. For example, heights 1 and 3 give a balance of 2,
            // which triggers a rotation.
            var balance = child2.Height - child1.Height;

            if (balance > 1)
            {
                var gChild1 = child2.Child1;
                var gChild2 = child2.Child2;

                //Swap branch & child2
                child2.Child1 = a;
                // child2 takes a's place under a's former parent, or becomes the root, before the
                // grandchildren are redistributed.
                child2.Parent = a.Parent;
                a.Parent = child2;

                if (child2.Parent != null)
                {
                    if (child2.Parent.Child1 == a)
                    {
                        child2.Parent.Child1 = child2;
                    }
                    else
                    {
                        child2.Parent.Child2 = child2;
                    }
                }
                else
                {
                    _root = child2;
                }

                //One of child2's two children is higher than child1
                //Rotate child 2 up
                if (gChild1.Height > gChild2.Height)
                {
                    child2.Child2 = gChild1;
                    a.Child2 = gChild2;
                    gChild2.Parent = a;

                    // a must be recomputed before child2, because child2's bounds, height and mask
                    // are derived from a's new values.
                    a.Bounds = Rect.BoundRects(child1.Bounds, gChild2.Bounds);
                    child2.Bounds = Rect.BoundRects(a.Bounds, gChild1.Bounds);

                    a.Height = 1 + Mathx.Max(child1.Height, gChild2.Height);
                    child2.Height = 1 + Mathx.Max(a.Height, gChild1.Height);

                    a.LayerMask = child1.LayerMask | gChild2.LayerMask;
                    child2.LayerMask = a.LayerMask | gChild1.LayerMask;
                }
                else
                {
                    child2.Child2 = gChild2;
                    a.Child2 = gChild1;
                    gChild1.Parent = a;

                    a.Bounds = Rect.BoundRects(child1.Bounds, gChild1.Bounds);
                    child2.Bounds = Rect.BoundRects(a.Bounds, gChild2.Bounds);

                    a.Height = 1 + Mathx.Max(child1.Height, gChild1.Height);
                    child2.Height = 1 + Mathx.Max(a.Height, gChild2.Height);

                    a.LayerMask = child1.LayerMask | gChild1.LayerMask;
                    child2.LayerMask = a.LayerMask | gChild2.LayerMask;
                }

                // The lifted node now stands where a stood.
                return child2;
            }
            else if (balance < -1)
            {
                // This mirrors the case above, with Child1 as the taller side. a keeps child2 and
                // takes one of child1's children as its Child1.
                var gChild1 = child1.Child1;
                var gChild2 = child1.Child2;

                //Swap branch & child1
                child1.Child1 = a;
                child1.Parent = a.Parent;
                a.Parent = child1;

                if (child1.Parent != null)
                {
                    if (child1.Parent.Child1 == a)
                    {
                        child1.Parent.Child1 = child1;
                    }
                    else
                    {
                        child1.Parent.Child2 = child1;
                    }
                }
                else
                {
                    _root = child1;
                }

                //One of child1's two children is higher than child2
                //Rotate child 1 up
                if (gChild1.Height > gChild2.Height)
                {
                    child1.Child2 = gChild1;
                    a.Child1 = gChild2;
                    gChild2.Parent = a;

                    // As before, a must be recomputed before child1, because child1's aggregates
                    // depend on it.
                    a.Bounds = Rect.BoundRects(child2.Bounds, gChild2.Bounds);
                    child1.Bounds = Rect.BoundRects(a.Bounds, gChild1.Bounds);

                    a.Height = 1 + Mathx.Max(child2.Height, gChild2.Height);
                    child1.Height = 1 + Mathx.Max(a.Height, gChild1.Height);

                    a.LayerMask = child2.LayerMask | gChild2.LayerMask;
                    child1.LayerMask = a.LayerMask | gChild1.LayerMask;
                }
                else
                {
                    child1.Child2 = gChild2;
                    a.Child1 = gChild1;
                    gChild1.Parent = a;

                    a.Bounds = Rect.BoundRects(child2.Bounds, gChild1.Bounds);
                    child1.Bounds = Rect.BoundRects(a.Bounds, gChild2.Bounds);

                    a.Height = 1 + Mathx.Max(child2.Height, gChild1.Height);
                    child1.Height = 1 + Mathx.Max(a.Height, gChild2.Height);

                    a.LayerMask = child2.LayerMask | gChild1.LayerMask;
                    child1.LayerMask = a.LayerMask | gChild2.LayerMask;
                }

                return child1;
            }

            return a;
        }

        /// <summary>
        /// Searches only the layer bit of the geo's own Layer. Matching is by Equals on both object
        /// and position, not by reference to a stored entry.
        /// </summary>
        private Node GetLeaf(Geo<TObj, TPos> geo)
        {
            return GetLeaf(geo.Object, geo.Position, 1u << geo.Layer);
        }

        /// <summary>
        /// Returns the first leaf on a matching layer whose object and position both equal the
        /// arguments. Subtrees whose bounds do not contain the position's bounding rect are
        /// skipped. When duplicates exist, which one is found depends on traversal order.
        /// </summary>
        private Node GetLeaf(TObj obj, TPos pos, uint layerMask)
        {
            if (_root == null)
            {
                return null;
            }

            var posBoundRect = _posTester.GetPosBoundingRect(pos);

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // Leaf bounds are padded copies of the position's bounding rect, so the leaf
                // holding an equal position always passes this containment test. Its ancestors
                // pass too, because they enclose that leaf.
                if (node.MatchesLayerMask(layerMask) && node.Bounds.Contains(posBoundRect))
                {
                    if (node.IsLeaf)
                    {
                        // Equals is called on the stored object, so a stored null object throws
                        // here.
                        if (!node.Geo.Object.Equals(obj))
                        {
                            continue;
                        }

                        if (!node.Geo.Position.Equals(pos))
                        {
                            continue;
                        }

                        // The pooled stack is emptied before returning, so it goes back to the
                        // pool without leftover nodes.
                        stack.Clear();
                        return node;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return null;
        }

        /// <summary>
        /// Has no position to prune by, so it may visit every node on the matching layers. This
        /// makes it the slowest lookup.
        /// </summary>
        private Node GetLeaf(TObj obj, uint layerMask)
        {
            if (_root == null)
            {
                return null;
            }

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask))
                {
                    // Only the object is compared. The first equal object found is returned,
                    // whatever its position.
                    if (node.IsLeaf)
                    {
                        if (!node.Geo.Object.Equals(obj))
                        {
                            continue;
                        }

                        stack.Clear();
                        return node;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return null;
        }

        /// <summary>
        /// Like the object-and-position lookup, but only the position is compared. The first leaf
        /// with an equal position on a matching layer wins.
        /// </summary>
        private Node GetLeaf(TPos pos, uint layerMask)
        {
            if (_root == null)
            {
                return null;
            }

            var posBoundRect = _posTester.GetPosBoundingRect(pos);

            using var stack = TempStack<Node>.Alloc();
            stack.Push(_root);

            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node.MatchesLayerMask(layerMask) && node.Bounds.Contains(posBoundRect))
                {
                    if (node.IsLeaf)
                    {
                        if (!node.Geo.Position.Equals(pos))
                        {
                            continue;
                        }

                        stack.Clear();
                        return node;
                    }

                    stack.Push(node.Child1);
                    stack.Push(node.Child2);
                }
            }

            return null;
        }

        /// <summary>
        /// Takes a node from the pool and gives it a fresh key that is not currently in use. The
        /// leaf is registered in _leaves here, not in AddLeaf.
        /// </summary>
        private Node AllocateNode(Geo<TObj, TPos> geo, out int key)
        {
            Node node;

            if (_recycledNodes.Count > 0)
            {
                node = _recycledNodes.Pop();
            }
            else
            {
                // When the pool runs dry, it is refilled with 31 spares and one more node is
                // created for the current request.
                AddRecycledNodes(31);
                node = new Node();
            }

            // Keys count up from int.MinValue. In C#'s default unchecked context they wrap around
            // after int.MaxValue. Keys still held in _leaves are skipped, so a wrapped counter
            // never hands out a live key twice.
            do
            {
                key = _nextKey++;
            } while (_leaves.ContainsKey(key));
            node.Set(geo, key, _posTester, BoundsInflate);
            _leaves.Add(key, node);

            return node;
        }

        /// <summary>
        /// Allocates a branch over two existing nodes. Set gives it their combined bounds, mask and
        /// height, and makes it their parent.
        /// </summary>
        private Node AllocateNode(Node child1, Node child2)
        {
            Node node;

            if (_recycledNodes.Count > 0)
            {
                node = _recycledNodes.Pop();
            }
            else
            {
                AddRecycledNodes(31);
                node = new Node();
            }

            node.Set(child1, child2);

            return node;
        }

        /// <summary>
        /// Returns a node to the pool. A leaf is also dropped from _leaves, which ends its key's
        /// validity. Callers must detach the node from the tree first.
        /// </summary>
        private void RecycleNode(Node node)
        {
            if (node.IsLeaf)
            {
                _leaves.Remove(node.Key);
            }

            node.Clear();
            _recycledNodes.Push(node);
        }

        private void AddRecycledNodes(int count)
        {
            for (var i = 0; i < count; i++)
            {
                _recycledNodes.Push(new Node());
            }
        }

        /// <summary>
        /// Pads the position's bounding rect by half its smaller side. For example, a 4 by 10 rect
        /// is inflated by 2, as Inflate applies it. This lets MoveLeaf skip reinsertion while the
        /// position stays inside the padded box. BoundsInflate is added to that padding.
        /// </summary>
        private static Rect GetLeafBounds(TPos pos, IShapeTester<I2DShape, TPos> posTester, float boundsInflate)
        {
            var posBounds = posTester.GetPosBoundingRect(pos);
            var smallestSide = Mathx.Min(posBounds.Width, posBounds.Height);
            var inflateBy = smallestSide * 0.5f + boundsInflate;
            return posBounds.Inflate(inflateBy, inflateBy);
        }

        /// <summary>
        /// Branches are measured by their box, but leaves are measured by their actual shape. A box
        /// encloses everything under it, so a branch is never farther than its leaves. This is what
        /// lets the nearest-entry queries dequeue leaves in distance order.
        /// </summary>
        private static float GetSqrDist(Node node, I2DShape search)
        {
            if (node.IsLeaf)
            {
                return node.Geo.Position.DistanceSquaredTo(search);
            }
            return node.Bounds.DistanceSquaredTo(search);
        }

        private class Node
        {
            public void Clear()
            {
                Child1 = null;
                Child2 = null;
                Parent = null;
                Geo = default;
            }

            public void Set(Geo<TObj, TPos> geo, int key, IShapeTester<I2DShape, TPos> posTester, float boundsInflate)
            {
                Geo = geo;
                Key = key;
                IsLeaf = true;
                Bounds = GetLeafBounds(geo.Position, posTester, boundsInflate);
                // The mask holds exactly one bit. Branch masks are unions of these bits.
                LayerMask = 1u << geo.Layer;
                // Leaves have height 0, and branch heights count up from there.
                Height = 0;
            }

            public void Set(Node child1, Node child2)
            {
                Child1 = child1;
                Child2 = child2;

                IsLeaf = false;
                Bounds = Rect.BoundRects(child1.Bounds, child2.Bounds);
                LayerMask = child1.LayerMask | child2.LayerMask;
                Height = Mathx.Max(child1.Height, child2.Height) + 1;

                child1.Parent = this;
                child2.Parent = this;
            }

            /// <summary>
            /// True if this node, or any leaf beneath it, sits on at least one requested layer.
            /// </summary>
            public bool MatchesLayerMask(uint layerMask)
            {
                return (LayerMask & layerMask) != 0;
            }

            public IEnumerable<Geo<TObj, TPos>> GetAllGeos(uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (IsLeaf)
                    {
                        yield return Geo;
                    }
                    else
                    {
                        foreach (var geo in Child1.GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }
                        foreach (var geo in Child2.GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }
                    }
                }
            }

            public IEnumerable<TObj> GetAllObjects(uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (IsLeaf)
                    {
                        yield return Geo.Object;
                    }
                    else
                    {
                        foreach (var obj in Child1.GetAllObjects(layerMask))
                        {
                            yield return obj;
                        }
                        foreach (var obj in Child2.GetAllObjects(layerMask))
                        {
                            yield return obj;
                        }
                    }
                }
            }

            public IEnumerable<TPos> GetAllPositions(uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (IsLeaf)
                    {
                        yield return Geo.Position;
                    }
                    else
                    {
                        foreach (var pos in Child1.GetAllPositions(layerMask))
                        {
                            yield return pos;
                        }
                        foreach (var pos in Child2.GetAllPositions(layerMask))
                        {
                            yield return pos;
                        }
                    }
                }
            }

            public IEnumerable<int> GetAllKeys(uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (IsLeaf)
                    {
                        yield return Key;
                    }
                    else
                    {
                        foreach (var key in Child1.GetAllKeys(layerMask))
                        {
                            yield return key;
                        }
                        foreach (var key in Child2.GetAllKeys(layerMask))
                        {
                            yield return key;
                        }
                    }
                }
            }

            public IEnumerable<Geo<TObj, TPos>> FindAt(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        if (posTester.SearchEqualsPos(search, Geo.Position))
                        {
                            yield return Geo;
                        }
                        yield break;
                    }

                    foreach (var child in Child1.FindAt(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindAt(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<int> FindKeysAt(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        if (posTester.SearchEqualsPos(search, Geo.Position))
                        {
                            yield return Key;
                        }
                        yield break;
                    }

                    foreach (var child in Child1.FindKeysAt(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindKeysAt(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<Geo<TObj, TPos>> FindWithin(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                // The recursive form of the within query. It yields lazily, and its result order
                // is Child1's subtree before Child2's.
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        // The whole box lies inside the search shape, so all leaves below are
                        // yielded with only the layer filter applied.
                        foreach (var geo in GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        if (IsLeaf)
                        {
                            if (posTester.SearchContainsPos(search, Geo.Position))
                            {
                                yield return Geo;
                            }
                            yield break;
                        }

                        foreach (var child in Child1.FindWithin(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindWithin(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            public IEnumerable<int> FindKeysWithin(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var key in GetAllKeys(layerMask))
                        {
                            yield return key;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        if (IsLeaf)
                        {
                            if (posTester.SearchContainsPos(search, Geo.Position))
                            {
                                yield return Key;
                            }
                            yield break;
                        }

                        foreach (var child in Child1.FindKeysWithin(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindKeysWithin(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }


            public IEnumerable<Geo<TObj, TPos>> FindContains(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        if (posTester.PosContainsSearch(Geo.Position, search))
                        {
                            yield return Geo;
                        }
                        yield break;
                    }

                    foreach (var child in Child1.FindContains(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindContains(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<int> FindKeysContains(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        if (posTester.PosContainsSearch(Geo.Position, search))
                        {
                            yield return Key;
                        }
                        yield break;
                    }

                    foreach (var child in Child1.FindKeysContains(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindKeysContains(search, posTester, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }


            public IEnumerable<Geo<TObj, TPos>> FindIntersectsWith(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var geo in GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        if (IsLeaf)
                        {
                            if (posTester.SearchIntersectsWithPos(search, Geo.Position))
                            {
                                yield return Geo;
                            }
                            yield break;
                        }

                        foreach (var child in Child1.FindIntersectsWith(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindIntersectsWith(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            public IEnumerable<int> FindKeysIntersectsWith(I2DShape search, IShapeTester<I2DShape, TPos> posTester, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var key in GetAllKeys(layerMask))
                        {
                            yield return key;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        if (IsLeaf)
                        {
                            if (posTester.SearchIntersectsWithPos(search, Geo.Position))
                            {
                                yield return Key;
                            }
                            yield break;
                        }

                        foreach (var child in Child1.FindKeysIntersectsWith(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindKeysIntersectsWith(search, posTester, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }


            public IEnumerable<Geo<TObj, TPos>> FindAtApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        yield return Geo;
                        yield break;
                    }

                    foreach (var child in Child1.FindAtApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindAtApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<int> FindKeysAtApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        yield return Key;
                        yield break;
                    }

                    foreach (var child in Child1.FindKeysAtApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindKeysAtApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<Geo<TObj, TPos>> FindWithinApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var geo in GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds) && !IsLeaf)
                    {
                        foreach (var child in Child1.FindWithinApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindWithinApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            public IEnumerable<int> FindKeysWithinApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var key in GetAllKeys(layerMask))
                        {
                            yield return key;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds) && !IsLeaf)
                    {
                        foreach (var child in Child1.FindKeysWithinApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindKeysWithinApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            public IEnumerable<Geo<TObj, TPos>> FindContainsApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        yield return Geo;
                        yield break;
                    }

                    foreach (var child in Child1.FindContainsApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindContainsApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<int> FindKeysContainsApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask) && boundsTester.PosContainsSearch(Bounds, search))
                {
                    if (IsLeaf)
                    {
                        yield return Key;
                        yield break;
                    }

                    foreach (var child in Child1.FindKeysContainsApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }

                    foreach (var child in Child2.FindKeysContainsApproximate(search, boundsTester, layerMask))
                    {
                        yield return child;
                    }
                }
            }

            public IEnumerable<Geo<TObj, TPos>> FindIntersectsWithApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var geo in GetAllGeos(layerMask))
                        {
                            yield return geo;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        // Any overlapping leaf box counts as a hit in the approximate form.
                        if (IsLeaf)
                        {
                            yield return Geo;
                            yield break;
                        }

                        foreach (var child in Child1.FindIntersectsWithApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindIntersectsWithApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            public IEnumerable<int> FindKeysIntersectsWithApproximate(I2DShape search, IShapeTester<I2DShape, Rect> boundsTester, uint layerMask)
            {
                if (MatchesLayerMask(layerMask))
                {
                    if (boundsTester.SearchContainsPos(search, Bounds))
                    {
                        foreach (var key in GetAllKeys(layerMask))
                        {
                            yield return key;
                        }

                        yield break;
                    }
                    else if (boundsTester.SearchIntersectsWithPos(search, Bounds))
                    {
                        if (IsLeaf)
                        {
                            yield return Key;
                            yield break;
                        }

                        foreach (var child in Child1.FindKeysIntersectsWithApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }

                        foreach (var child in Child2.FindKeysIntersectsWithApproximate(search, boundsTester, layerMask))
                        {
                            yield return child;
                        }
                    }
                }
            }

            /// <summary>
            /// Set for leaves only. Clear resets it to default when a node is recycled.
            /// </summary>
            public Geo<TObj, TPos> Geo;
            /// <summary>
            /// Meaningful only for leaves. It is the key under which the node is stored in _leaves.
            /// </summary>
            public int Key;
            public Node Child1;
            public Node Child2;
            /// <summary>
            /// Null for the root and for pooled nodes.
            /// </summary>
            public Node Parent;
            /// <summary>
            /// For a leaf, this is the padded box from GetLeafBounds. For a branch, it is the union
            /// of its children's boxes.
            /// </summary>
            public Rect Bounds;
            public uint LayerMask;
            public int Height;
            /// <summary>
            /// Clear does not reset this flag. Each Set overload assigns it again when a pooled
            /// node is reused.
            /// </summary>
            public bool IsLeaf;
        }
        #endregion
    }
}
