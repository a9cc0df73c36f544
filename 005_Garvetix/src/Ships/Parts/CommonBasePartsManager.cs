namespace Garvetix.Ships.Parts;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Performance;
using Halfling.Pooling;
using Halfling.Scene2D;

partial class CommonBasePartsManager<TPart>
	where TPart : CommonBasePart
{
	/// <summary>
	/// Orders parts by cell column, then row, for the binary searches on _orderedParts. Parts with
	/// the same Location compare equal.
	/// </summary>
	private class PartComparer : IComparer<TPart>
	{
		public static readonly PartComparer Instance = new();

		private PartComparer() { }

		public int Compare(TPart x, TPart y) => CompareParts(x, y);
	}
}

/// <summary>
/// A common base type for a manager that handles parts attached in a ship's structure.
/// </summary>
/// <typeparam name="TPart">The type of part.</typeparam>
internal abstract partial class CommonBasePartsManager<TPart>
	: ShipComponent, IEnumerable<TPart>
	where TPart : CommonBasePart
{
	/// <summary>
	/// Members of a <see cref="CommonBasePart"/> that are invoked by a
	/// <see cref="CommonBasePartsManager{TPart}"/> when its structure changes.
	/// </summary>
	public interface ICommonBasePartMembers
	{
		/// <summary>
		/// Invoked when a part is added next to this part in the structure of a ship.
		/// </summary>
		/// <param name="adjPart">The added part.</param>
		void OnAdjacentPartAdded(CommonBasePart adjPart);

		/// <summary>
		/// Invoked when a part is removed next to this part in the structure of a ship.
		/// </summary>
		/// <param name="adjPart">The removed part.</param>
		void OnAdjacentPartRemoved(CommonBasePart adjPart);
	}

	/// <summary>
	/// Contains (but is not limited to) all of the parts of this manager, stored in an ordered list.
	/// </summary>
	private readonly List<TPart> _orderedParts = new();

	/// <summary>
	/// Maps cells to parts.
	/// </summary>
	private readonly Dictionary<IntVector2, TPart> _partsByCell = new();

	/// <summary>
	/// Maps part categories to parts.
	/// </summary>
	private readonly Dictionary<ID<PartCategory>, HashSet<TPart>> _partsByCategory = new();

	/// <summary>
	/// A tree of parts, which are represented in ship space within their cell dimensions.
	/// This tree is for faster collision detection with a part.
	/// </summary>
	private readonly GeoTree<TPart, Rect> _partsTree = new();

	/// <summary>
	/// Maps parts to keys in <see cref="_partsTree"/>, so that when parts are removed from said ship, they can be
	/// removed from the tree too.
	/// </summary>
	private readonly Dictionary<TPart, int> _partsTreeKeys = new();

	/// <summary>
	/// Dictionary of virtual internal cells like in <see cref="Ship"/>, but for parts in here.
	/// This is for wormholes and magnetic pulleys.
	/// </summary>
	private readonly Dictionary<(IntVector2 ext, IntVector2 inter), int> _virtualInternalCells = new();

	/// <summary>
	/// The points that form a convex polygon around the arranged <see cref="_orderedParts"/>,
	/// in no particular order.
	/// </summary>
	private readonly List<IntVector2> _convexHull = new();

	private readonly Cached<IntRect?> _cachedBoundingRect;

	private readonly Cached<Circle?> _cachedBoundingCircle;

	/// <summary>
	/// Invoked before a part is added to this manager and the associated ship.
	/// At the time of this being called, the part has a <c>null</c> <see cref="ShipComponent.Ship"/>.
	/// </summary>
	public event Action<TPart> PartAdding;

	/// <summary>
	/// Invoked after a part is added to this manager and the associated ship.
	/// </summary>
	public event Action<TPart> PartAdded;

	/// <summary>
	/// Invoked right before parts are removed from this manager and the associated ship.
	/// At the time of this being called, the parts' <see cref="ShipComponent.Ship"/>s are not changed.
	/// </summary>
	public event Action<TPart> PartRemoving;

	/// <summary>
	/// Invoked right after parts are removed from this manager and the associated ship.
	/// At the time of this being called, the parts' <see cref="ShipComponent.Ship"/>s are <c>null</c>.
	/// </summary>
	public event Action<TPart> PartRemoved;

	/// <summary>
	/// Invoked before a content changing event occurs, ignoring <see cref="PartAdding"/> and <see cref="PartRemoving"/> though,
	/// for those will have their own event raised with the changing part specified too.
	/// </summary>
	public event EventHandler<EventArgs> PartsChanging;

	/// <summary>
	/// Invoked after a content changing event occurs, ignoring <see cref="PartAdded"/> and <see cref="PartRemoved"/> though,
	/// for those will have their own event raised with the changed part specified too.
	/// </summary>
	public event EventHandler<EventArgs> PartsChanged;

	/// <summary>
	/// Count of parts in this manager.
	/// </summary>
	public int Count => _orderedParts.Count;
	
	/// <summary>
	/// Gets an element of this manager by a cell in ship space and how to check against the part's rectangle.
	/// </summary>
	/// <param name="cell">The ship space cell.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <returns>The part within the ship space cell and rectangle to check, 
	/// or <c>null</c> if such part can't be found.</returns>
	public TPart this[IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal]
	{
		get
		{
			// If a part is found within the specified cell,
			if (_partsByCell.TryGetValue(cell, out var part))
			{
				// Check against rectangle type.
				switch (rectToCheck)
				{
					// Check against normal part rectangle.
					case PartRectType.Normal:
						return part;

					// Check against physical part rectangle.
					case PartRectType.Physical:
						// _partsByCell holds every cell of the Normal rectangle. A cell inside it
						// but outside PhysicalRect gives null here even though a part covers it.
						return part.PhysicalRect.Contains(cell) ? part : null;

                    default:
                        // An unknown rect type throws only when a part occupies the cell; an empty
                        // cell returns null for any value.
                        throw new NotSupportedException($"Unknown {nameof(PartRectType)} '{rectToCheck}'.");
                }
			}

			// Otherwise, no part was found.
			return null;
		}
	}

	/// <summary>
	/// Gets an element of this manager by a cell column and row in ship space and how to check against the part's rectangle.
	/// </summary>
	/// <param name="column">The cell column.</param>
	/// <param name="row">The cell row.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <returns>The part within the ship space cell and rectangle to check, 
	/// or <c>null</c> if such part can't be found.</returns>
	public TPart this[int column, int row, PartRectType rectToCheck = PartRectType.Normal] => 
		this[new(column, row), rectToCheck];

	/// <summary>
	/// Gets an element of this manager by index where parts are ordered in a particular manner.
	/// </summary>
	/// <param name="index">The index.</param>
	/// <returns>The part whose index is specified.</returns>
	/// <exception cref="ArgumentOutOfRangeException">If the index is out of range of
	/// <c>0</c> inclusive and <see cref="Count"/> exclusive.</exception>
	public TPart this[int index] => _orderedParts[index];

	/// <summary>
	/// The smallest rectangle containing all known cells,
	/// or <c>null</c> if <see cref="Count"/> is zero.
	/// </summary>
	public IntRect? BoundingRect => _cachedBoundingRect.Value;

	/// <summary>
	/// The smallest circle containing the convex hull of the parts,
	/// or <c>null</c> if <see cref="Count"/> is zero.
	/// </summary>
	public Circle? BoundingCircle => _cachedBoundingCircle.Value;

	/// <summary>
	/// Gets the circle around <see cref="WorldCenter"/> with the radius <see cref="BoundingRadius"/>.
	/// </summary>
	public Circle WorldBoundingCircle 
	{ 
		get
		{
			var worldCenter = WorldCenter;
			return new(worldCenter, BoundingRadius);
		}
	}
	
	/// <summary>
	/// The radius of <see cref="BoundingCircle"/>, or zero if there are no parts.
	/// </summary>
	public float BoundingRadius => BoundingCircle?.Radius ?? 0;

	/// <summary>
	/// The total mass of the parts in this manager, including any arbitrary mass added.
	/// </summary>
	public float Mass { get; private set; }

	/// <summary>
	/// The center of <see cref="BoundingCircle"/>, or zero if there are no parts.
	/// </summary>
	public Vector2 LocalCenter => BoundingCircle?.Center ?? Vector2.Zero;

	/// <summary>
	/// <see cref="LocalCenter"/> transformed from ship space to world space.
	/// </summary>
	public Vector2 WorldCenter => Node.TransformPointToWorld(LocalCenter);

	/// <summary>
	/// The sum of values of each part that's managed by this part manager.
	/// </summary>
	public int TotalMoneyValue { get; private set; }

	/// <summary>
	/// The sum of all crew capacities possible.
	/// </summary>
	public int TotalCrewCapacity { get; private set; }

	/// <summary>
	/// Initializes a new instance of this class.
	/// </summary>
	protected CommonBasePartsManager()
	{
		// Both values are computed lazily on the first read after an invalidation. AddPart and
		// RemovePart invalidate them outside temporary updates.
		_cachedBoundingRect = new(CalculateBoundingRect);
		_cachedBoundingCircle = new(CalculateBoundingCircle);
	}

	/// <summary>
	/// Gets save data about the managed parts.
	/// </summary>
	/// <returns>The save data.</returns>
	public PartSaveData[] GetSaveData()
	{
		var 
			result	= new PartSaveData[Count];
		var
			index	= 0;

		// Save data follows _orderedParts, so entries come out by column and then row, not in the
		// order parts were added.
		foreach (var part in this) result[index++] = new(part);

		return result;
	}

	/// <summary>
	/// Adds an arbitrary amount of mass to this part manager.
	/// </summary>
	/// <param name="mass">The mass to add to <see cref="Mass"/>.</param>
	public void AddArbitraryMass(float mass) => Mass += mass;

	/// <inheritdoc/>
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	/// <inheritdoc/>
	IEnumerator<TPart> IEnumerable<TPart>.GetEnumerator() => GetEnumerator();

	/// <summary>
	/// Gets an enumerator of all the parts in this manager.
	/// </summary>
	/// <returns>An enumerator of parts.</returns>
	public List<TPart>.Enumerator GetEnumerator() => _orderedParts.GetEnumerator();

	/// <summary>
	/// Checks to see if this manager has a particular part.
	/// </summary>
	/// <param name="part">The part to check for.</param>
	/// <returns><c>true</c> if the part is present in this manager, otherwise <c>false</c>.</returns>
	/// <exception cref="ArgumentNullException">If the specified part is <c>null</c>.</exception>
	public bool HasPart(TPart part) => part == null ? throw new ArgumentNullException(nameof(part)) :
		_partsByCell.TryGetValue(part.Location, out var p) && part == p;

	/// <summary>
	/// Checks to see if this manager has a part at the particular ship space cell and how to check against the part's rectangle.
	/// </summary>
	/// <param name="cell">The ship space cell.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="condition">A condition the found part must meet, or <c>null</c> for none.</param>
	/// <returns><c>true</c> if the part is present in this manager, otherwise <c>false</c>.</returns>
	public bool HasPartAt(IntVector2 cell, PartRectType rectToCheck = PartRectType.Normal, Predicate<TPart> condition = null)
	{
		var part = this[cell, rectToCheck];
		return part != null && (condition == null || condition(part));
	}

	/// <summary>
	/// Checks to see if this manager has a part at the particular ship space cell column and row and how to check against the part's rectangle.
	/// </summary>
	/// <param name="column">The cell column.</param>
	/// <param name="row">The cell row.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="condition">A condition the found part must meet, or <c>null</c> for none.</param>
	/// <returns><c>true</c> if the part is present in this manager, otherwise <c>false</c>.</returns>
	public bool HasPartAt(int column, int row, PartRectType rectToCheck = PartRectType.Normal, Predicate<TPart> condition = null) =>
		HasPartAt(new IntVector2(column, row), rectToCheck, condition);

	/// <summary>
	/// Checks to see if this manager has any part can be found within a rectangle in ship space
	/// and how to check against the part's rectangle.
	/// </summary>
	/// <param name="rect">The rectangle.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="condition">A condition that, when met, stop checking and return <c>true</c>.</param>
	/// <returns><c>true</c> if the part is present within this the rectangle,
	/// otherwise <c>false</c>.</returns>
	public bool HasPartAt(IntRect rect, PartRectType rectToCheck = PartRectType.Normal, Predicate<TPart> condition = null)
	{
		// Right and Bottom are exclusive, so an empty rectangle checks no cells and gives false.
		// The cost is one lookup per cell of the rectangle.
		for (var i = rect.Left; i < rect.Right; i++)
			for (var j = rect.Top; j < rect.Bottom; j++)
				if (HasPartAt(i, j, rectToCheck, condition))
					return true;

		return false;
	}

	/// <summary>
	/// Checks to see if this manager has any part adjacent to a particular rectangle
	/// and how to check against the part's rectangle.
	/// </summary>
	/// <param name="rect">The rectangle.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="adjacency">How to calculate adjacency.</param>
	/// <returns><c>true</c> if a part is adjacent to this the rectangle,
	/// otherwise <c>false</c>.</returns>
	public bool HasPartAdjacentTo(IntRect rect, PartRectType rectToCheck = PartRectType.Normal, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
	{
		// Only presence matters here, so unlike GetAdjacentParts no repeats need filtering.
		var adjCells = rect.GetAdjacentCells(adjacency);

		foreach (var cell in adjCells)
			if (this[cell, rectToCheck] != null)
				return true;

		return false;
	}

	/// <summary>
	/// Gets the nearby parts of the specified rectangle, how to check against the part's rectangle,
	/// and how to calculate adjacency.
	/// </summary>
	/// <param name="rect">The rectangle.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="adjacency">How to calculate adjacency.</param>
	/// <returns>An enumerable of adjacent parts.</returns>
	public IEnumerable<TPart> GetAdjacentParts(IntRect rect, PartRectType rectToCheck = PartRectType.Normal, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
	{
		// Initialize a previous part.
		TPart prevPart = null;

		// Get the adjacents of the specified rectangle.
		var adjCells = rect.GetAdjacentCells(adjacency);

		// Go through all of the cells, 
		foreach (var cell in adjCells)
		{
			// See if there's a part within the cell.
			var part = this[cell, rectToCheck];

			// If there is, and it's not the same as the previous part (which avoids multiple occurences of the same part),
			if (part != null && part != prevPart)
			{
				// Remember the part.
				prevPart = part;

				// And yield it.
				yield return part;
			}
		}
	}

	/// <summary>
	/// Gets the nearby parts of the specified rectangle, how to check against the part's rectangle,
	/// and how to calculate adjacency.
	/// </summary>
	/// <param name="rect">The rectangle.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <param name="adjacency">How to calculate adjacency.</param>
	/// <returns>An enumerable of adjacent part and guaranteed adjacency flags to one part in the rectangle per part.</returns>
	public IEnumerable<(TPart part, AdjacencyFlags adjacency)> GetAdjacentPartsWithAdjacency(IntRect rect, PartRectType rectToCheck = PartRectType.Normal, AdjacencyFlags adjacency = AdjacencyFlags.Sides)
	{
		// Initialize a previous part.
		TPart prevPart = null;

		// Get the adjacents of the specified rectangle.
		var adjCells = rect.GetAdjacentCellsWithAdjacency(adjacency);

		// Go through all of the cells, 
		foreach (var (cell, adjFlags) in adjCells)
		{
			// See if there's a part within the cell.
			var part = this[cell, rectToCheck];

			// If there is, and it's not the same as the previous part (which avoids multiple occurences of the same part),
			if (part != null && part != prevPart)
			{
				// Remember the part.
				prevPart = part;

				// And yield it.
				yield return (part, adjFlags);
			}
		}
	}

	/// <summary>
	/// Gets a part under a world point.
	/// </summary>
	/// <param name="worldPoint">The point in world space.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <returns>A part located under the specified point, or <c>null</c> if none is found.</returns>
	public TPart GetPartUnderWorldPoint(Vector2 worldPoint, PartRectType rectToCheck = PartRectType.Normal) =>
		GetPartUnderShipPoint(Node.TransformPointFromWorld(worldPoint), rectToCheck);

	/// <summary>
	/// Gets a part under a ship space point.
	/// </summary>
	/// <param name="shipPoint">The point in ship space.</param>
	/// <param name="rectToCheck">How to check against the part's rectangle.</param>
	/// <returns>A part located under the specified point, or <c>null</c> if none is found.</returns>
	public TPart GetPartUnderShipPoint(Vector2 shipPoint, PartRectType rectToCheck = PartRectType.Normal)
	{
		// The point is reduced to its cell first, so any point inside a cell finds the same part.
		var cell = Ship.GetCellFromShipLoc(shipPoint);

		return this[cell, rectToCheck];
	}

	/// <summary>
	/// Gets all occupied cells in this part manager based on a particular <see cref="PartRectType"/> to check against.
	/// </summary>
	/// <param name="rectType">The part rectangle type to check against.</param>
	/// <returns>The enumerable of cells occupied based on the specified <see cref="PartRectType"/>.</returns>
	public IEnumerable<IntVector2> GetOccupiedCells(PartRectType rectType) => rectType != PartRectType.Normal ?
		_partsByCell.Keys.Where(cell => _partsByCell[cell].GetRect(rectType).Contains(cell)) :
		_partsByCell.Keys;

	/// <summary>
	/// Gets all the parts in this list having categories that match the category specified.
	/// </summary>
	/// <param name="category">The category to match.</param>
	/// <returns>The parts in this list matching the category.</returns>
	public IReadOnlyCollection<TPart> GetPartsInCategory(ID<PartCategory> category)
	{
		// A category seen for the first time gets an empty set stored under it, so this read
		// changes the dictionary. The returned set is the live one that AddPart and RemovePart
		// update. Enumerating it while parts are added or removed makes the HashSet enumerator
		// throw.
		if (!_partsByCategory.TryGetValue(category, out var parts))
		{
			// Create the set of parts in the category and associate it with the category in the dictionary.
			_partsByCategory.Add(category, parts = new());
		}

		return parts;
	}

	/// <summary>
	/// Gets all the parts in this list having categories that match the category specified,
	/// subject to a predicate.
	/// </summary>
	/// <param name="category">The category to match.</param>
	/// <param name="predicate">The condition each part must match to be returned.</param>
	/// <returns>The parts in this list matching the category and predicate.</returns>
	public IEnumerable<TPart> GetPartsInCategory(ID<PartCategory> category, Predicate<TPart> predicate)
	{
		// Require a non-null predicate.
		if (predicate == null) throw new ArgumentNullException(nameof(predicate));

		// If this manager has parts in the category specified,
		if (_partsByCategory.TryGetValue(category, out var parts))
		{
			// Enumerate each of those parts and check the predicate against them, 
			// yielding the ones which evaluate to true.
			foreach (var part in parts)
				if (predicate(part))
					yield return part;
		}
	}

	/// <summary>
	/// Gets the amount of parts in this manager with a specified category.
	/// </summary>
	/// <param name="category">The category to match.</param>
	/// <returns>The amount of parts matching the category.</returns>
	public int CountPartsInCategory(ID<PartCategory> category)
	{
		// An absent category and one whose parts were all removed both give zero, because
		// RemovePart empties the set but keeps it.
		if (!_partsByCategory.TryGetValue(category, out var parts))		
			return 0;

		return parts.Count;
	}

	/// <summary>
	/// Checks to see if this manager has any part with a category that matches the category specified.
	/// </summary>
	/// <param name="category">The category to match.</param>
	/// <returns><c>true</c> if there's a part with a matching category,
	/// otherwise <c>false</c>.</returns>
	public bool HasPartsInCategory(ID<PartCategory> category) =>
		_partsByCategory.TryGetValue(category, out var parts) && parts.Count != 0;

	/// <summary>
	/// Checks to see if this manager has any part with a category that matches the category specified.
	/// and with a predicate provided.
	/// </summary>
	/// <param name="category">The category to match.</param>
	/// <param name="predicate">The condition the part must match.</param>
	/// <returns><c>true</c> if there's a part with a matching category,
	/// otherwise <c>false</c>.</returns>
	public bool HasPartsInCategory(ID<PartCategory> category, Predicate<TPart> predicate)
	{
		// Require a non-null predicate.
		if (predicate == null) throw new ArgumentNullException(nameof(predicate));

		// If this manager has parts in the category specified,
		if (_partsByCategory.TryGetValue(category, out var parts))
		{
			// Enumerate each of those parts and check the predicate against them, 
			// returning `true` at the time one is matches.
			foreach (var part in parts)
				if (predicate(part))
					return true;
		}

		// No such part was found matching the category and predicate provided.
		return false;
	}

	/// <summary>
	/// Gets a value indicating if every category passed has at least one part in this part manager.
	/// </summary>
	/// <param name="categories">The categories to match.</param>
	/// <returns><c>true</c> if each of the categories passed has a part, 
	/// otherwise <c>false</c>.</returns>
	public bool HasPartsInCategories(HashSet<ID<PartCategory>> categories)
	{
		// Require non-null categories.
		if (categories == null) throw new ArgumentNullException(nameof(categories));

		// An empty set of categories gives true.
		foreach (var category in categories)
			if (!HasPartsInCategory(category))
				return false;

		return true;
	}

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the local ship space.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="localShape">The shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	public bool IntersectsWithLocalShape<T>(T localShape) where T : struct, I2DShape => 
		_partsTree.HasIntersectsWith(localShape, uint.MaxValue);

	/// <summary>
	/// An overload of <see cref="IntersectsWithLocalShape{T}(T)"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="localShape">The shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public bool IntersectsWithLocalShape(I2DShape localShape) => localShape == null ? 
		throw new ArgumentNullException(nameof(localShape)) : 
		_partsTree.HasIntersectsWith(localShape, uint.MaxValue);

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the local ship space.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="localShape">The shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	public IEnumerable<TPart> FindIntersectsWithLocalShape<T>(T localShape) where T : struct, I2DShape => 
		_partsTree.FindIntersectsWith(localShape, uint.MaxValue).Select(geo => geo.Object);

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithLocalShape{T}(T)"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="localShape">The shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public IEnumerable<TPart> FindIntersectsWithLocalShape(I2DShape localShape) => localShape == null ?
		throw new ArgumentNullException(nameof(localShape)) :
		_partsTree.FindIntersectsWith(localShape, uint.MaxValue).Select(geo => geo.Object);

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the local ship space.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="localShape">The shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	/// <param name="condition">When given, only the parts it accepts are added.</param>
	public void FindIntersectsWithLocalShape<T>(T localShape, ICollection<TPart> found, Predicate<TPart>? condition = null) 
		where T : struct, I2DShape
	{
		if (found == null) throw new ArgumentNullException(nameof(found));

		using var results = TempList<Geo<TPart, Rect>>.Alloc();

		// The tree appends its hits into the pooled list. That list goes back to its pool when the
		// method ends, so only the parts copied into found outlive the call.
		_partsTree.FindIntersectsWith(localShape, results, uint.MaxValue);

		// found is appended to and never cleared, so earlier contents stay.
		for (var i = 0; i < results.Count; i++)
			if (condition == null || condition(results[i].Object)) found.Add(results[i].Object);
	}

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithLocalShape{T}(T, ICollection{TPart})"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="localShape">The shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	/// <param name="condition">When given, only the parts it accepts are added.</param>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public void FindIntersectsWithLocalShape(I2DShape localShape, ICollection<TPart> found, Predicate<TPart>? condition = null) 
	{
		if (localShape == null) throw new ArgumentNullException(nameof(localShape));
		if (found == null) throw new ArgumentNullException(nameof(found));

		using var results = TempList<Geo<TPart, Rect>>.Alloc();

		_partsTree.FindIntersectsWith(localShape, results, uint.MaxValue);

		for (var i = 0; i < results.Count; i++)
			if (condition == null || condition(results[i].Object)) found.Add(results[i].Object);
	}
	
	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	public bool IntersectsWithWorldShape<T>(T worldShape) where T : struct, I2DShape
	{
		var localShape = Ship.TransformShapeFromWorld(worldShape);
		return IntersectsWithLocalShape(localShape);
	}

	/// <summary>
	/// An overload of <see cref="IntersectsWithWorldShape{T}(T)"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public bool IntersectsWithWorldShape(I2DShape worldShape) => worldShape == null ?
		throw new ArgumentNullException(nameof(worldShape)) :
		IntersectsWithLocalShape((I2DShape)Ship.TransformShapeFromWorld(worldShape));

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	public IEnumerable<TPart> FindIntersectsWithWorldShape<T>(T worldShape) where T : struct, I2DShape
	{
		var localShape = Ship.TransformShapeFromWorld(worldShape);
		return FindIntersectsWithLocalShape(localShape);
	}

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithWorldShape{T}(T)"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public IEnumerable<TPart> FindIntersectsWithWorldShape(I2DShape worldShape) => worldShape == null ?
		throw new ArgumentNullException(nameof(worldShape)) :
		FindIntersectsWithLocalShape((I2DShape)Ship.TransformShapeFromWorld(worldShape));

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	/// <param name="condition">When given, only the parts it accepts are added.</param>
	public void FindIntersectsWithWorldShape<T>(T worldShape, ICollection<TPart> found, Predicate<TPart>? condition = null) 
		where T : struct, I2DShape
	{
		var localShape = Ship.TransformShapeFromWorld(worldShape);
		FindIntersectsWithLocalShape(localShape, found, condition);
	}

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithWorldShape{T}(T, ICollection{TPart})"/> so users can pass
	/// <see cref="I2DShape"/> without defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	/// <param name="condition">When given, only the parts it accepts are added.</param>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public void FindIntersectsWithWorldShape(I2DShape worldShape, ICollection<TPart> found, Predicate<TPart>? condition = null) 
	{
		if (worldShape == null) throw new ArgumentNullException(nameof(worldShape));

		// The cast keeps the call on the I2DShape overload rather than the struct-constrained
		// generic one.
		var localShape = (I2DShape)Ship.TransformShapeFromWorld(worldShape);
		FindIntersectsWithLocalShape(localShape, found, condition);
	}

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// physics world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	public bool IntersectsWithPhysicsWorldShape<T>(T worldShape) where T : struct, I2DShape
	{
		var localShape = Ship.Physics.TransformShapeFromWorld(worldShape);
		return IntersectsWithLocalShape(localShape);
	}

	/// <summary>
	/// An overload of <see cref="IntersectsWithPhysicsWorldShape{T}(T)"/> so users can pass <see cref="I2DShape"/> without
	/// defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns><c>true</c> when an intersection is found, otherwise <c>false</c>.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public bool IntersectsWithPhysicsWorldShape(I2DShape worldShape) => worldShape == null ?
		throw new ArgumentNullException(nameof(worldShape)) :
		IntersectsWithLocalShape((I2DShape)Ship.Physics.TransformShapeFromWorld(worldShape));

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// physics world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	public IEnumerable<TPart> FindIntersectsWithPhysicsWorldShape<T>(T worldShape) where T : struct, I2DShape
	{
		var localShape = Ship.Physics.TransformShapeFromWorld(worldShape);
		return FindIntersectsWithLocalShape(localShape);
	}

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithPhysicsWorldShape{T}(T)"/> so users can pass 
	/// <see cref="I2DShape"/> without defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <returns>An enumerable of found results, or nothing.</returns>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public IEnumerable<TPart> FindIntersectsWithPhysicsWorldShape(I2DShape worldShape) => worldShape == null ?
		throw new ArgumentNullException(nameof(worldShape)) :
		FindIntersectsWithLocalShape((I2DShape)Ship.Physics.TransformShapeFromWorld(worldShape));

	/// <summary>
	/// Invoked to find all intersections with a particular <see cref="I2DShape"/> in the 
	/// physics world space of the <see cref="ShipComponent.Ship"/> that this manager is governed by.
	/// </summary>
	/// <typeparam name="T">The shape's type.</typeparam>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	public void FindIntersectsWithPhysicsWorldShape<T>(T worldShape, ICollection<TPart> found) 
		where T : struct, I2DShape
	{
		var localShape = Ship.Physics.TransformShapeFromWorld(worldShape);
		FindIntersectsWithLocalShape(localShape, found);
	}

	/// <summary>
	/// An overload of <see cref="FindIntersectsWithPhysicsWorldShape{T}(T, ICollection{TPart})"/> so users can pass
	/// <see cref="I2DShape"/> without defining the type argument themselves.
	/// </summary>
	/// <param name="worldShape">The world spaced shape to check.</param>
	/// <param name="found">The result of the query, to be added to the collection.</param>
	/// <exception cref="ArgumentNullException">If the provided shape is <c>null</c>.</exception>
	public void FindIntersectsWithPhysicsWorldShape(I2DShape worldShape, ICollection<TPart> found) 
	{
		if (worldShape == null) throw new ArgumentNullException(nameof(worldShape));

		// The cast keeps the call on the I2DShape overload rather than the struct-constrained
		// generic one.
		var localShape = (I2DShape)Ship.Physics.TransformShapeFromWorld(worldShape);
		FindIntersectsWithLocalShape(localShape, found);
	}

	/// <summary>
	/// Invoked to find the part closest to a particular point in local ship space.
	/// </summary>
	/// <param name="point">The point in local ship space, which the comparison is relative to.</param>
	/// <param name="condition">A condition on each object for examination to be an acceptable result.</param>
	/// <returns>The closest part, or <see langword="null"/> if nothing can be found.</returns>
	public TPart FindClosestToLocalPoint(Vector2 point, Predicate<TPart> condition = null)
	{
		if (condition == null)
		{
			// Null when the tree is empty.
			var result = _partsTree.FindSingleClosest(point, uint.MaxValue);
			return result?.Item1.Object;
		}
		else	
		{
			// The first result the tree yields that passes the condition is returned. Parts added
			// only during temporary updates are never in the tree and are not found.
			foreach (var (result, _) in _partsTree.FindClosest(point, uint.MaxValue))
				if (condition(result.Object)) 
					return result.Object;

			return null;
		}
	}

	/// <summary>
	/// <see cref="FindClosestToLocalPoint(Vector2, Predicate{TPart})"/> transformed from the ship world space instead
	/// of the local ship space.
	/// </summary>
	/// <param name="point">The point in the ship world space to compare against.</param>
	/// <param name="condition">The condition an object in result must pass or in other words must return <see langword="true"/> from the invocation of this predicate.</param>
	/// <returns>The closest part, or <see langword="null"/> if nothing can be found.</returns>
	public TPart FindClosestToWorldPoint(Vector2 point, Predicate<TPart> condition = null)
	{
		var shipPoint = Ship.TransformPointFromWorld(point);
		return FindClosestToLocalPoint(shipPoint, condition);
	}

	/// <summary>
	/// <see cref="FindClosestToLocalPoint(Vector2, Predicate{TPart})"/> with the point passed through the
	/// physics transform of the ship.
	/// </summary>
	/// <param name="point">The point to compare against.</param>
	/// <param name="condition">The condition an object in result must pass or in other words must return <see langword="true"/> from the invocation of this predicate.</param>
	/// <returns>The closest part, or <see langword="null"/> if nothing can be found.</returns>
	public TPart FindClosestToPhysicsWorldPoint(Vector2 point, Predicate<TPart> condition = null)
	{
		var shipPoint = Ship.Physics.TransformPointFromWorld(point);
		return FindClosestToLocalPoint(shipPoint, condition);
	}

	/// <summary>
	/// Gets all the parts in this manager that match the type of a selected part.
	/// The rotations of the selected and compared parts allowed are governed partially by
	/// <see cref="PartRules.SelectionTypeByRotation"/> and
	/// <see cref="PartRules.SelectionTypeRotations"/>.
	/// </summary>
	/// <param name="selectedPart">The part to find parts with the same type as.</param>
	/// <param name="dontCheckRotation">Indicates if the rotation check should be skipped.</param>
	/// <param name="exactType">Indicates if all part types should be checked with an exact ID or
	/// with a selection type ID instead.</param>
	/// <returns>An enumerable of parts matching the type of the part passed.</returns>
	public IEnumerable<TPart> GetPartsMatchingSelection(TPart selectedPart, bool dontCheckRotation, bool exactType)
	{
		// Both this check and the loop are deferred until the first MoveNext, because the method
		// yields.
		if (selectedPart == null) throw new ArgumentNullException(nameof(selectedPart));
		// Without an exact match, parts group by SelectionTypeID, and parts with none fall back to
		// their own ID.
		var type = exactType ? selectedPart.Rules.ID : selectedPart.Rules.SelectionTypeID ?? selectedPart.Rules.ID;

		foreach (var part in _orderedParts)
		{
			if (part == selectedPart) continue;
			var partType = exactType ? part.Rules.ID : part.Rules.SelectionTypeID ?? part.Rules.ID;
			if (partType != type) continue;

			// The rotation check applies only when the selected part's rules ask for it. The other
			// part's own setting is not consulted.
			if (!dontCheckRotation && selectedPart.Rules.SelectionTypeByRotation &&
				!RotationIsMatching(selectedPart, part))
				continue;

			yield return part;
		}

		// True when any allowed rotation offset of the selected part lands on any allowed offset
		// of the other part. If either rotation list is empty, nothing matches.
		static bool RotationIsMatching(TPart selectedPart, TPart part)
		{
			foreach (var selectedTypeRotation in selectedPart.Rules.SelectionTypeRotations)
			{
				// Rotations are compared modulo 4, so a rotation of 3 with an offset of 2 lands on
				// 1.
				var selectedRotation = (selectedPart.Rotation + selectedTypeRotation).Wrap(4);

				foreach (var partTypeRotation in part.Rules.SelectionTypeRotations)
					if (selectedRotation == (part.Rotation + partTypeRotation).Wrap(4))
						return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Gets the mirror images of <paramref name="part"/> in this manager, by the ship's build or
	/// paint mirror (<paramref name="mirrorClass"/>): across the vertical axis, then across both,
	/// then across the horizontal one. Nothing when that mirror is off.
	/// </summary>
	/// <param name="allowDuplicates">Indicates if a part found more than once (or the part
	/// itself) is yielded each time.</param>
	public IEnumerable<TPart> GetMirroredParts(TPart part, MirrorClass mirrorClass, bool allowDuplicates = false)
	{
		if (part == null) throw new ArgumentNullException(nameof(part));
		// The original part is put in the set first, so an image that resolves to the part itself
		// is not yielded unless duplicates are allowed. Because this method yields, the null check
		// runs on the first MoveNext, not at the call.
		using var found = TempHashSet<TPart>.Alloc();
		found.Add(part);
		foreach (PartInfo mirrored in GetMirroredInfos(part, mirrorClass))
		{
			var mirroredPart = GetExactMirroredPart(mirrored);
			if (mirroredPart != null && (found.Add(mirroredPart) || allowDuplicates))
				yield return mirroredPart;
		}
	}

	/// <summary>
	/// Gets the mirror images of a link from <paramref name="source"/> to
	/// <paramref name="target"/>: each pair of parts mirrored by the same axes.
	/// </summary>
	public IEnumerable<(TPart Source, TPart Target)> GetMirroredSourceTargetPairs(TPart source, TPart target, MirrorClass mirrorClass)
	{
		// Runs on the first MoveNext, not at the call, as with any iterator method.
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (target == null) throw new ArgumentNullException(nameof(target));
		using var found = TempHashSet<(TPart, TPart)>.Alloc();
		found.Add((source, target));
		// Both lists come from GetMirroredInfos with the same mirror settings, so entry i of each
		// is made with the same axes and the lists have equal length.
		using var sources = TempList<PartInfo>.Alloc(GetMirroredInfos(source, mirrorClass));
		using var targets = TempList<PartInfo>.Alloc(GetMirroredInfos(target, mirrorClass));
		for (int i = 0; i < sources.Count; i++)
		{
			var mirroredSource = GetExactMirroredPart(sources[i]);
			var mirroredTarget = GetExactMirroredPart(targets[i]);
			// A pair is skipped when either image has no part, or when it repeats the original
			// pair or an earlier one.
			if (mirroredSource != null && mirroredTarget != null && found.Add((mirroredSource, mirroredTarget)))
				yield return (mirroredSource, mirroredTarget);
		}
	}

	/// <summary>
	/// Rules that ignore rotation match by rules and rectangle alone. A mirrored part with a
	/// different rotation then still counts as the image.
	/// </summary>
	private TPart GetExactMirroredPart(PartInfo mirrored) => mirrored.Rules.IgnoreRotationForMirroredSelection
		? GetExactPart(mirrored.Rules, mirrored.Rect)
		: GetExactPart(mirrored);

	private List<PartInfo> GetMirroredInfos(TPart part, MirrorClass mirrorClass)
	{
		// At most three images: across the vertical axis, across both, and across the horizontal
		// one. The list is empty when the chosen mirror is off.
		var result = new List<PartInfo>(3);
		var metadata = Ship.Metadata;
		bool build = mirrorClass == MirrorClass.Build;
		if (!(build ? metadata.BuildMirrorEnabled : metadata.PaintMirrorEnabled))
			return result;
		MirrorAxis axis = build ? metadata.BuildMirrorAxis : metadata.PaintMirrorAxis;
		var centerX = build ? metadata.GetBuildCenterlineX() : metadata.GetPaintCenterlineX();
		var centerY = build ? metadata.GetBuildCenterlineY() : metadata.GetPaintCenterlineY();
		PartInfo info = part;
		// The both-axes image is the vertical image mirrored again horizontally, so it sits
		// between the two single-axis images in the list.
		if ((axis & MirrorAxis.Vertical) != 0)
		{
			PartInfo mirrored = info.MirrorX(centerX);
			result.Add(mirrored);
			if ((axis & MirrorAxis.Horizontal) != 0)
				result.Add(mirrored.MirrorY(centerY));
		}
		if ((axis & MirrorAxis.Horizontal) != 0)
			result.Add(info.MirrorY(centerY));
		return result;
	}

	/// <summary>
	/// Checks to see if a virtual internal cell is present within this part manager.
	/// </summary>
	/// <param name="externalCell">The external cell, which is transformed by
	/// <see cref="PartRules.GetShipRelativeCell"/>.</param>
	/// <param name="internalCell">The internal cell, which is transformed by
	/// <see cref="PartRules.GetShipRelativeCell"/>.</param>
	/// <returns><c>true</c> if the combination of the cells specified was found,
	/// otherwise <c>false</c>.</returns>
	public bool HasVirtualInternalCell(IntVector2 externalCell, IntVector2 internalCell) =>
		_virtualInternalCells.ContainsKey((externalCell, internalCell));

	/// <summary>
	/// Gets the width of the convex hull projected onto a particular world axis.
	/// This can be considered the thickness of the part manager in a particular direction.
	/// </summary>
	/// <param name="worldAxis">The axis in ship world space to project against.</param>
	/// <returns>The width of the part manager convex hull.</returns>
	public float GetConvexHullWidth(Vector2 worldAxis)
	{
		// Make sure the convex hull is refreshed.
		RefreshConvexHull();

		// Transform world axis into physics world space and normalize.
		var physAxis	= Ship.Physics.TransformOffsetFromWorld(worldAxis).Normalize();
		// Starting at opposite infinities lets the first hull point set both bounds.
		var min			= float.PositiveInfinity;
		var max			= float.NegativeInfinity;

		// Go through all known points in the convex hull and project them onto the axis.
		for (var i = 0; i < _convexHull.Count; i++)
		{
			// Get current point.
			var point = (Vector2)_convexHull[i];

			// Calculate distance.
			var dist = point.Dot(physAxis);

			// Update min and max.
			min = min.Min(dist);
			max = max.Max(dist);
		}

		// With no hull points, or all points projecting to one value, min is not below max and the
		// width is zero. For axis (1,0) and hull X values 0 and 3, the ship-space width is 3
		// before scaling to world.
		if (min < max) return Ship.TransformScaleToWorld(max - min);
		else return 0;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int CompareParts(TPart p1, TPart p2)
	{
		// Column first, so (1,5) sorts before (2,0), and (2,0) before (2,3).
		var c = p1.Location.X.CompareTo(p2.Location.X);
		if (c == 0) return p1.Location.Y.CompareTo(p2.Location.Y);
		return c;
	}

	/// <summary>
	/// Invoked to calculate the value of <see cref="BoundingRect"/> when needed.
	/// </summary>
	/// <returns>The bounding rectangle of this part manager.</returns>
	private IntRect? CalculateBoundingRect()
	{
		// Make sure the convex hull is refreshed.
		RefreshConvexHull();

		// Initialize the result.
		IntRect? result = null;

		// Considering the points that formed the new convex hull, add them to the bounding rect,
		// which will expand as time goes on and the rectangle gets larger.
		for (var i = 0; i < _convexHull.Count; i++)
		{
			// Get the point.
			var point = _convexHull[i];

			// If it's not the first point going in,
			if (result.HasValue)
			{
				// Get the actual value.
				var rect = result.GetValueOrDefault();

				// Expand the bounding rectangle in the appropriate direction(s).
				rect.Left	= rect.Left.Min(point.X);
				// Hull points are cell corners, so the right and bottom edges found here already
				// sit one past the last occupied cell. For a single 1x1 part at cell (2,3), the
				// corners (2,3) to (3,4) give Left 2, Right 3, Top 3, Bottom 4. The first point
				// starts a zero-sized rectangle, and an empty hull leaves the result null.
				rect.Right	= rect.Right.Max(point.X);
				rect.Top	= rect.Top.Min(point.Y);
				rect.Bottom = rect.Bottom.Max(point.Y);

				// Update the result.
				result = rect;
			}
			else result = new(point, IntVector2.Zero);
		}

		// Return the result.
		return result;
	}

	/// <summary>
	/// Invoked to calculate the value of <see cref="BoundingCircle"/> when needed.
	/// </summary>
	/// <returns>The bounding circle of this part manager.</returns>
	private Circle? CalculateBoundingCircle()
	{
		// If this manager is empty, don't calculate.
		if (Count == 0) return null;

		// Make sure the convex hull is refreshed.
		RefreshConvexHull();

		// The integer hull points are copied into a pooled float list for the circle routine.
		using var points = TempList<Vector2>.Alloc();

		for (var i = 0; i < _convexHull.Count; i++)
			points.Add(_convexHull[i]);

		// Only hull points are passed, because the circle around them also encloses every part
		// corner inside the hull.
		return Circle.BoundPoints(points, 1E-4f);
	}

	/// <summary>
	/// Invoked to refresh this part manager's convex hull when its set of parts has changed.
	/// </summary>
	private void RefreshConvexHull()
	{
		// If we have a convex hull, don't continue to calculate.
		if (_convexHull.Count > 0) return;

		// If this manager is empty, don't calculate.
		if (Count == 0) return;

		// An empty _convexHull means stale. AddPart and RemovePart clear it outside temporary
		// updates, and the first reader rebuilds it here. The early returns above leave it empty
		// when there are no parts.
		using var points = TempList<IntVector2>.Alloc();

		// Get the bounding points given the conditions met in said method.
		GetBoundingPoints(points);

		// Then sort them.
		points.Sort();

		// The passes below build a monotone chain over the sorted points: the lower chain left to
		// right, then the upper chain right to left. They need the points sorted along one axis
		// with ties broken by the other.
		var k = 0;
		// Holds the hull size after the lower pass. The upper pass may pop only points it added
		// itself, so the lower chain, ending at the rightmost point, stays intact.
		int upperEnd;

		// This is the lower end; it goes towards the right unless there are no vertices available in the current set.
		while (k < points.Count)
		{
			// Pops the last hull point while it does not make a strict counterclockwise turn
			// toward the next point. Collinear and duplicate points are dropped this way. Example:
			// (0,0), (1,0), (2,0) give a cross product of 0, so (1,0) is removed.
			while ((_convexHull.Count >= 2) && 
				Cross(_convexHull[^2], _convexHull[^1], points[k]) <= 0) 
				_convexHull.RemoveAt(_convexHull.Count - 1);
			_convexHull.Add(points[k]);
			k++;
		}

		// Initialize upper end of edge, which is where we left off in the final Count value from the previous loop.
		upperEnd = _convexHull.Count;

		// Initialize operating index where we go backwards parsing vertices, and subtract by one, because we're at the end of the point set
		// currently, and do not want to repeat what we already currently have.
		k = points.Count - 2;

		// This is the upper end; this goes towards the left unless there's not vertices available in the current set (we decrease k by one each iteration
		// to check with different vertices, since the upper end is what that is; verifying with vertices). It's the same routine for the lower end regardless.
		while (k >= 0)
		{
			// Count > upperEnd keeps the rightmost point of the lower chain as the first anchor of
			// the upper chain. The walk starts one before the last sorted point, because that
			// point is already on the hull.
			while (_convexHull.Count > upperEnd && 
				Cross(_convexHull[^2], _convexHull[^1], points[k]) <= 0) 
				_convexHull.RemoveAt(_convexHull.Count - 1);
			// At k = 0 this appends the first sorted point again, closing the loop. The removal
			// after the loop drops that copy.
			_convexHull.Add(points[k]);
			k--;
		}

		// The last point is excluded, since it is a duplicate of the starting point.
		_convexHull.RemoveAt(_convexHull.Count - 1);
	}

	/// <summary>
	/// The cross product of <paramref name="a"/> - <paramref name="o"/> and
	/// <paramref name="b"/> - <paramref name="o"/>: above zero when o, a, b turn counterclockwise,
	/// zero when they lie on one line.
	/// </summary>
	private static long Cross(IntVector2 o, IntVector2 a, IntVector2 b)
		=> (long)(a.X - o.X) * (b.Y - o.Y) - (long)(a.Y - o.Y) * (b.X - o.X);

	/// <summary>
	/// Adds the outer corner points of the parts in this manager to a list of points.
	/// </summary>
	/// <param name="points">The result points, which will be sorted by <see cref="IntVector2.CompareTo(IntVector2)"/> after to be able to operate to get around corners and edges.</param>
	private void GetBoundingPoints(ICollection<IntVector2> points)
	{
		// A lone part contributes all four of its corners, since every cell around its outer
		// corners is empty.
		var count = _orderedParts.Count;
		for (var i = 0; i < count; i++)
		{
			// Rect corners are grid points, and each touches four cells, one of which lies inside
			// this part. Each check below tests the other three under the Normal rectangle. A
			// corner is kept only when all three are empty, so corners shared with neighbours or
			// buried inside the ship never reach the hull pass.
			var part		= _orderedParts[i];
			var rect		= part.Rect;
			var tl			= rect.TopLeft;
			var tr			= rect.TopRight;
			var bl			= rect.BottomLeft;
			var br			= rect.BottomRight;

			// Check which corners that are able to be added, otherwise don't count at all and just calculate the rest.
			if (this[tl.X - 1, tl.Y - 1] is null && this[tl.X - 1, tl.Y] is null && this[tl.X, tl.Y - 1] is null)
				points.Add(tl);

			if (this[tr.X, tr.Y - 1] is null && this[tr.X, tr.Y] is null && this[tr.X - 1, tr.Y - 1] is null)
				points.Add(tr);

			if (this[bl.X - 1, bl.Y] is null && this[bl.X - 1, bl.Y - 1] is null && this[bl.X, bl.Y] is null)
				points.Add(bl);

			if (this[br.X, br.Y] is null && this[br.X, br.Y - 1] is null && this[br.X - 1, br.Y] is null)
				points.Add(br);
		}
	}

	/// <summary>
	/// Invoked to add existing parts to this manager.
	/// This method can be called without the need to invalid states in case some data is missing,
	/// and as such events are raised after the crucial data has been set.
	/// </summary>
	/// <param name="part">The part to add.</param>
	/// <param name="onAddedBeforeEvents">An action invoked before the added events are raised.</param>
	/// <exception cref="ArgumentNullException">If the specified part is <c>null</c>.</exception>
	/// <exception cref="InvalidOperationException">If the specified part already belongs to a ship.</exception>
	protected void AddPart(TPart part, Action onAddedBeforeEvents = null)
	{
		// Require a non-null part.
		if (part == null) throw new ArgumentNullException(nameof(part));

		// See if we're doing light part update for temporary purposes.
		var tmp = IsDoingTempLightweightUpdate();

		// Throw if not temp and the specified part already belongs to a ship.
		if (part.Ship != null && !tmp) throw new InvalidOperationException($"The specified part already belongs to a ship.");

		// Raise a part adding event if available.
		PartAdding?.Invoke(part);

		// Also raise a parts changing event if available.
		PartsChanging?.Invoke(this, EventArgs.Empty);

		// Add the part to the ordered list by binary searching the previous part that would be next to this one.
		var index = ~_orderedParts.BinarySearch(part, PartComparer.Instance);
		// BinarySearch returns the complement of the insertion point when no equal element exists,
		// so ~ turns it back into a valid index. Parts compare equal when their Location matches.
		// A second part at an existing Location therefore yields a negative index here, and Insert
		// throws.
		_orderedParts.Insert(index, part);

		// Cache the part under all the cells it occupies.
		foreach (var cell in part.GetCells(PartRectType.Normal))
			_partsByCell.Add(cell, part);

		// Cache the part in all categories it belongs to.
		foreach (var category in part.Rules.TypeCategories)
		{
			// See if a container for parts in this category is present,
			if (!_partsByCategory.TryGetValue(category, out var partsInCategory))
			{
				// And if not, instantiate it.
				_partsByCategory.Add(category, partsInCategory = new());
			}

			// Add the part in the associated container for parts in this category.
			partsInCategory.Add(part);
		}

		// Change the total money value incrementally directly from the part's value,
		// which is given through the part's rules.
		TotalMoneyValue += part.Rules.Cost;
		// Money and crew totals change in temporary updates too. Mass, the search tree, the hull
		// and bounds, virtual internal cells and neighbour notices change only outside them. After
		// a temporary change those stay as they were.
		TotalCrewCapacity += part.Rules.CrewCapacity;

		// Add the part to the ship's components, unless this is a temporary update
		// and the part has neither components nor receivable buffs.
		if (!tmp || part.HasComponents || part.Rules.ReceivableBuffs?.Count > 0)
			Ship.Components.Add(part);

		// Handle non-temp operation.
		if (!tmp)
		{
			// Add arbitrary mass.
			AddArbitraryMass(part.Mass);

			// Add the part to the part tree.
			var key = _partsTree.AddGetKey(part, part.Rect);
			// The key is recorded only for parts added outside temporary updates. RemovePart reads
			// it back by the part instance.
			_partsTreeKeys.Add(part, key);

			// Clear the convex hull since it needs to be recalculated.
			_convexHull.Clear();
			// The cached bounds read the hull, so they are invalidated together with it and
			// recomputed on their next read.
			_cachedBoundingRect.Invalidate();
			_cachedBoundingCircle.Invalidate();

			// Add the part's virtual internal cells, if applicable.
			if (part.Rules.VirtualInternalCells != null)
				foreach (var vic in part.Rules.VirtualInternalCells)
				{
					// Transform cells.
					var ext = part.Rules.GetShipRelativeCell(vic.ExternalCell, part.Location, part.Rotation);
					var inter = part.Rules.GetShipRelativeCell(vic.InternalCell, part.Location, part.Rotation);

					// Add.
					var cellPair = (ext, inter);
					// Virtual internal cells are reference counted, because several parts can
					// contribute the same external/internal pair. With two parts giving one pair
					// the count becomes 2, and removing one of them leaves the pair present with
					// count 1.
					_virtualInternalCells.TryGetValue(cellPair, out var ct);
					_virtualInternalCells[cellPair] = ++ct;
				}
		}

		// Execute action before the added events are executed.
		onAddedBeforeEvents?.Invoke();

		// Raise a part added event if available.
		PartAdded?.Invoke(part);

		// Also raise a parts changed event if available.
		PartsChanged?.Invoke(this, EventArgs.Empty);

		// Notify the adjacent parts.
		if (!tmp)
		{
			// Neighbours hear of the addition only outside temporary updates, and only after
			// PartAdded and PartsChanged. The scanned cells lie outside the part's own rectangle,
			// so the part is never notified about itself. The cast requires every managed part to
			// implement ICommonBasePartMembers.
			foreach (var adjPart in GetAdjacentParts(part.Rect, PartRectType.Normal, AdjacencyFlags.All))
			{
				((CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers)adjPart).OnAdjacentPartAdded(part);
			}
		}
	}

	/// <summary>
	/// Invoked to remove an existing part from this manager.
	/// This method can be called without the need to invalid states in case some data is missing,
	/// and as such events are raised after the crucial data has been set.
	/// </summary>
	/// <param name="part">The part to remove.</param>
	/// <param name="onRemovedBeforeEvents">An action invoked before the removed events are raised.</param>
	/// <exception cref="ArgumentNullException">If the specified part is <c>null</c>.</exception>
	/// <exception cref="InvalidOperationException">If the specified part is not in the ship.</exception>
	protected void RemovePart(TPart part, Action onRemovedBeforeEvents = null)
	{
		// Require a non-null part.
		if (part == null) throw new ArgumentNullException(nameof(part));

		// See if we're doing light part update for temporary purposes.
		var tmp = IsDoingTempLightweightUpdate();

		// Throw if not temp and the part doesn't belong to this manager's ship.
		if (part.Ship != Ship && !tmp) throw new InvalidOperationException($"The specified part does not belong to the ship.");

		// Raise a part removing event if available.
		PartRemoving?.Invoke(part);

		// Also raise a parts changing event if available.
		PartsChanging?.Invoke(this, EventArgs.Empty);

		// Change the total money value incrementally directly from the part's value,
		// which is given through the part's rules.
		TotalMoneyValue -= part.Rules.Cost;
		// Every removal step recomputes its input from the part's current Rules, Location and
		// Rotation: totals, categories, cells, search key and virtual internal cells. Those must
		// still match what AddPart saw, or the wrong entries are subtracted or looked up.
		TotalCrewCapacity -= part.Rules.CrewCapacity;

		// Before the part is uncached, uncache it from all categories it belongs to.
		foreach (var category in part.Rules.TypeCategories)
		{
			// Get any existing category set and remove the part from it.
			_partsByCategory[category].Remove(part);
		}

		// Before the part is uncached, uncache it from all cells it occupies.
		foreach (var cell in part.GetCells(PartRectType.Normal))
			_partsByCell.Remove(cell);

		// Remove the part from the ordered list by binary searching for it.
		var index = _orderedParts.BinarySearch(part, PartComparer.Instance);
		// This relies on the part being present with the same Location it was added under. A miss
		// gives a negative index, and RemoveAt throws.
		_orderedParts.RemoveAt(index);

		// Remove the part from the ship's components if it's added already.
		if (part.Ship == Ship) Ship.Components.Remove(part);

		// Handle non-temp operation.
		if (!tmp)
		{
			// Remove arbitrary mass.
			AddArbitraryMass(-part.Mass);

			// Remove the part from the part tree.
			var key = _partsTreeKeys[part];
			// Only parts added outside temporary updates have a key here. Indexing a missing part
			// throws KeyNotFoundException.
			_partsTreeKeys.Remove(part);
			_partsTree.Remove(key);

			// Clear the convex hull since it needs to be recalculated.
			_convexHull.Clear();
			_cachedBoundingRect.Invalidate();
			_cachedBoundingCircle.Invalidate();

			// Remove the part's virtual internal cells, if applicable.
			if (part.Rules.VirtualInternalCells != null)
				foreach (var vic in part.Rules.VirtualInternalCells)
				{
					// Transform cells.
					var ext = part.Rules.GetShipRelativeCell(vic.ExternalCell, part.Location, part.Rotation);
					var inter = part.Rules.GetShipRelativeCell(vic.InternalCell, part.Location, part.Rotation);

					// Remove.
					var cellPair = (ext, inter);
					// A pair is dropped only when its last contributor goes; otherwise its count
					// is lowered by one.
					_virtualInternalCells.TryGetValue(cellPair, out var ct);
					if (ct == 1)	_virtualInternalCells.Remove(cellPair);
					else			_virtualInternalCells[cellPair] = --ct;
				}
		}

		// Execute action before the removed events are executed.
		onRemovedBeforeEvents?.Invoke();

		// Loop through and raise the adjacent events.
		if (!tmp)
		{
			// Unlike AddPart, neighbours are notified before PartRemoved and PartsChanged. The
			// part is already gone from _partsByCell, so only other parts are found around its
			// rectangle.
			foreach (var adjPart in GetAdjacentParts(part.Rect, PartRectType.Normal, AdjacencyFlags.All))
			{
				((CommonBasePartsManager<CommonBasePart>.ICommonBasePartMembers)adjPart).OnAdjacentPartRemoved(part);
			}
		}

		// Raise a part removed event if available.
		PartRemoved?.Invoke(part);

		// Also raise a parts changed event if available.
		PartsChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Gets a value showing if the part manager is doing a lightweight temporary part transaction update.
	/// </summary>
	/// <returns>The value.</returns>
	protected virtual bool IsDoingTempLightweightUpdate() => false;
}
