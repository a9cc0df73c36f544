/*
 * Keeps the roof decals painted on a ship's cell grid, each covering a rectangle of cells whose
 * size comes from the ship's decal rules and the decal's rotation. Every decal is held in four
 * indexes at once: an entry per covered cell, an entry per top-left cell in sorted order, a
 * spatial tree of rectangles, and each decal's tree key. AddDecal and RemoveDecal update all four
 * together. A decal gets a drawable quad only while some ship part lies within one cell of it, so
 * the part-added and part-removed handlers create or dispose quads as the hull changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Geometry.Containers2D;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Garvetix.Ships.Parts;
using IShape = Halfling.Geometry.IShape;
using Rect = Halfling.Geometry.Rect;

namespace Garvetix.Ships.Paint
{
	internal class DecalsManager : ShipComponent, IEnumerable<Decal>
	{
		/// <summary>
		/// Per-decal record shared by every index entry. Primitive stays null while no part lies
		/// near the decal, so any code that disposes it checks for null first.
		/// </summary>
		private class DecalState
		{
			public readonly Decal Decal;
			public ManagedPrimitive<Quad> Primitive;

			public DecalState(Decal decal)
			{
				this.Decal = decal;
			}
		}

		private readonly PrimitiveManager<Quad> _decalQuads;

		/// <summary>
		/// Maps every covered cell to its decal's state, so a 2x3 decal puts six entries here that
		/// all point at one state; lookups and overlap tests can find a decal from any of its
		/// cells.
		/// </summary>
		private readonly Dictionary<IntVector2, DecalState> _decalsByCell = new Dictionary<IntVector2, DecalState>();
		/// <summary>
		/// Holds one entry per decal, keyed by its top-left cell. Count, enumeration, saving and
		/// copying all read it, so their order is this dictionary's key order.
		/// </summary>
		private readonly SortedDictionary<IntVector2, DecalState> _decalsByTopLeft = new SortedDictionary<IntVector2, DecalState>();
		private readonly GeoTree<DecalState, Rect> _decalsTree = new GeoTree<DecalState, Rect>();
		/// <summary>
		/// The tree hands back a key when an item is added and needs that key to remove it, so the
		/// key is kept here for each decal.
		/// </summary>
		private readonly Dictionary<DecalState, int> _decalsTreeKeys = new Dictionary<DecalState, int>();

		public ShipRoofRules Rules => Ship.Rules.Roofs;

		/// <summary>
		/// Returns the decal that covers the cell, not only one whose top-left is there, and null
		/// when the cell is empty.
		/// </summary>
		public Decal? this[IntVector2 loc] {
			get {
				if(_decalsByCell.TryGetValue(loc, out DecalState d))
					return d.Decal;
				return null;
			}
		}

		public Decal? this[int x, int y] {
			get { return this[new IntVector2(x, y)]; }
		}

		public int Count {
			get { return _decalsByTopLeft.Count; }
		}

		public event Action<Decal> DecalAdding;
		public event Action<Decal> DecalAdded;
		public event Action<Decal> DecalRemoving;
		public event Action<Decal> DecalRemoved;
		public event EventHandler<EventArgs> DecalsChanging;
		public event EventHandler<EventArgs> DecalsChanged;

		public DecalsManager(Ship ship, PrimitiveManager<Quad> decalQuads)
		{
			if(ship == null)
				throw new ArgumentNullException("ship");
			if(decalQuads == null)
				throw new ArgumentNullException("decalQuads");

			_decalQuads = decalQuads;

			// These handlers keep the decal quads in step with the parts added to or removed from
			// the ship.
			ship.Parts.PartAdded += OnPartAdded;
			ship.Parts.PartRemoved += OnPartRemoved;
		}

		public void Clear()
		{
			// The keys are copied first because RemoveDecal deletes from _decalsByTopLeft, which
			// must not change while it is being enumerated.
			using(var d = TempList<IntVector2>.Alloc()) {
				foreach(var k in _decalsByTopLeft.Keys)
					d.Add(k);
				foreach(var k in d)
					RemoveDecal(k);
			}
		}

		public Decal[] GetSaveData()
		{
			using(var l = TempList<Decal>.Alloc()) {
				foreach(var v in _decalsByTopLeft.Values)
					l.Add(v.Decal);
				return l.ToArray();
			}
		}

		public void LoadSaveData(Decal[] decals, IntVector2 offset = default)
		{
			if(decals == null)
				throw new ArgumentNullException("decals");

			// Decals whose ID the rules don't know are skipped. The others are shifted by offset
			// and added with replacement, so a loaded decal overwrites any it overlaps instead of
			// throwing; an offset of (2,0) moves a decal saved at (5,3) to (7,3).
			foreach(var d in decals) {
				if(!Rules.RoofDecals.ContainsKey(d.ID))
					continue;
				Decal nd = new Decal(d.ID, d.Location + offset, d.Rotation, d.FlipX, d.FlipY);
				AddDecal(nd, true);
			}
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if(reader == null)
				throw new ArgumentNullException("reader");

			// If the read yields null, LoadSaveData throws ArgumentNullException.
			var data = reader.ReadFromPath<Decal[]>("Decals", 0, null);
			LoadSaveData(data);
		}
		public void WriteTo(GenericSerialWriter writer)
		{
			if(writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteToPath("Decals", this.GetSaveData());
		}


		/// <summary>
		/// Without replaceExisting, a decal overlapping any occupied cell throws
		/// ArgumentException before any change. Like an ID missing from the rules, this
		/// throws after the Adding events have fired.
		/// </summary>
		public void AddDecal(Decal decal, bool replaceExisting = false)
		{
			DecalAdding?.Invoke(decal);
			DecalsChanging?.Invoke(this, EventArgs.Empty);

			RoofDecalInfo ri = Rules.RoofDecals[decal.ID];
			IntRect rect = new IntRect(decal.Location, ri.GetSize(decal.Rotation));
			var d = new DecalState(decal);

			// This check comes before any index changes, so a rejected decal leaves the manager as
			// it was.
			if(!replaceExisting && HasDecalAt(rect))
				throw new ArgumentException("A decal already occupies part of this area.", "decal");

			//only add primitive for actually covered parts
			if(this.Ship.Parts.HasPartAt(rect.Inflate(1, 1)))
				CreatePrimitive(d);

			// With replacement, each cell first removes whatever decal covers it. That also frees
			// the old decal's other cells and its top-left entry, so the Add calls below meet no
			// duplicate keys. Those removals fire their own Removing and Removed events inside
			// this add.
			for(int r = rect.Top; r < rect.Bottom; r++)
				for(int c = rect.Left; c < rect.Right; c++) {
					IntVector2 loc = new IntVector2(c, r);
					if(replaceExisting)
						this.RemoveDecal(loc);
					_decalsByCell.Add(loc, d);
				}
			_decalsByTopLeft.Add(decal.Location, d);

			int tkey = _decalsTree.AddGetKey(d, rect);
			_decalsTreeKeys.Add(d, tkey);

			DecalAdded?.Invoke(decal);
			DecalsChanged?.Invoke(this, EventArgs.Empty);
		}
		public bool RemoveDecal(IntVector2 loc)
		{
			// loc is not important, just an entry point to find the decal

			if(_decalsByCell.TryGetValue(loc, out DecalState d)) {

				DecalRemoving?.Invoke(d.Decal);
				DecalsChanging?.Invoke(this, EventArgs.Empty);

				if(d.Primitive != null) {
					d.Primitive.Dispose();
					d.Primitive = null;
				}

				// The size is worked out again from the rules and the stored rotation, which gives
				// the same rectangle that AddDecal indexed.
				RoofDecalInfo ri = Rules.RoofDecals[d.Decal.ID];
				var rect = new IntRect(d.Decal.Location, ri.GetSize(d.Decal.Rotation));
				for(int r = rect.Top; r < rect.Bottom; r++)
					for(int c = rect.Left; c < rect.Right; c++) {
						loc = new IntVector2(c, r);
						_decalsByCell.Remove(loc);
					}
				_decalsByTopLeft.Remove(d.Decal.Location);

				int tkey = _decalsTreeKeys[d];
				_decalsTreeKeys.Remove(d);
				_decalsTree.Remove(tkey);

				DecalRemoved?.Invoke(d.Decal);
				DecalsChanged?.Invoke(this, EventArgs.Empty);

				return true;
			}
			return false;
		}
		public void CopyDecalsFrom(DecalsManager decals, bool replaceExisting = false, bool onlyNeeded = false)
		{
			// With onlyNeeded, a source decal is copied only when this ship has a part within one
			// cell of it, the same test that decides whether a quad is drawn. Sizes come from this
			// ship's rules.
			if(onlyNeeded) {
				var v = decals._decalsByTopLeft.Values;
				foreach(var d in v) {
					var ri = Rules.RoofDecals[d.Decal.ID];
					IntRect rect = new IntRect(d.Decal.Location, ri.GetSize(d.Decal.Rotation));
					if(this.Ship.Parts.HasPartAt(rect.Inflate(1, 1)))
						AddDecal(d.Decal, replaceExisting);
				}
			}
			else {
				var v = decals._decalsByTopLeft.Values;
				foreach(var d in v)
					AddDecal(d.Decal, replaceExisting);
			}
		}

		public bool HasDecalAt(IntVector2 loc, Predicate<Decal> condition = null)
		{
			return _decalsByCell.TryGetValue(loc, out DecalState d)
				&& (condition == null || condition.Invoke(d.Decal));
		}
		/// <summary>
		/// The decals of this layer that mirror <paramref name="decal"/> under the ship's paint
		/// mirroring (none while it is off): its images across each enabled axis in turn (X, Y,
		/// then the diagonals, each also mirroring the images before it), and for each image the
		/// decal lying at its place, or with <paramref name="exactMirror"/> only a decal exactly
		/// equal to the image. The decal itself and repeats are left out.
		/// </summary>
		public IEnumerable<Decal> GetMirroredDecals(Decal decal, bool exactMirror = false)
		{
			var metadata = Ship.Metadata;
			// The method runs lazily, so this check and all the mirroring happen at the first
			// enumeration, not at the call.
			if(!metadata.PaintMirrorEnabled)
				yield break;

			var images = new List<Decal> { decal };
			void MirrorAll(Func<Decal, Decal> mirror)
			{
				// The count is fixed before the loop, so images added in this pass are not
				// mirrored again on the same axis. With X and Y enabled, [d] becomes [d, X(d)] and
				// then [d, X(d), Y(d), Y(X(d))].
				int count = images.Count;
				for(int i = 0; i < count; i++)
					images.Add(mirror(images[i]));
			}
			var axis = metadata.PaintMirrorAxis;
			if((axis & MirrorAxis.Vertical) != 0)
				MirrorAll(d => d.MirrorX(Ship.Rules, metadata.GetPaintCenterlineX()));
			if((axis & MirrorAxis.Horizontal) != 0)
				MirrorAll(d => d.MirrorY(Ship.Rules, metadata.GetPaintCenterlineY()));
			if((axis & MirrorAxis.DiagonalNESW) != 0)
				MirrorAll(d => d.MirrorNESW(Ship.Rules, metadata.GetPaintCenterlineNESW()));
			if((axis & MirrorAxis.DiagonalNWSE) != 0)
				MirrorAll(d => d.MirrorNWSE(Ship.Rules, metadata.GetPaintCenterlineNWSE()));

			// Seeding the set with the decal itself keeps it out of the results, and the set drops
			// a decal that two images both reach.
			var returned = new HashSet<Decal> { decal };
			for(int i = 1; i < images.Count; i++)
			{
				Decal image = images[i];
				Decal? found = exactMirror ? (HasExactDecal(image) ? image : null) : this[image.Location];
				if(found is Decal d && returned.Add(d))
					yield return d;
			}
		}

		/// <summary>
		/// The first argument becomes the vector's first component. The rect overload passes the
		/// column there, which is the same (column, row) order the cell keys use elsewhere.
		/// </summary>
		public bool HasDecalAt(int row, int column, Predicate<Decal> condition = null)
		=> HasDecalAt(new IntVector2(row, column), condition);
		public bool HasDecalAt(IntRect rect, Predicate<Decal> condition = null)
		{
			// Stops at the first occupied cell that meets the condition; an empty rectangle
			// returns false.
			for(int c = rect.Left; c < rect.Right; c++)
				for(int r = rect.Top; r < rect.Bottom; r++)
					if(HasDecalAt(c, r, condition))
						return true;
			return false;
		}
		public bool HasExactDecal(Decal d)
		{
			// Only the decal whose top-left is at d's location is compared, using Decal's
			// equality.
			return _decalsByTopLeft.TryGetValue(d.Location, out DecalState kp) && d == kp.Decal;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		=> this.GetEnumerator();
		public IEnumerator<Decal> GetEnumerator()
		{
			var v = _decalsByTopLeft.Values;
			foreach(var d in v)
				yield return d.Decal;
		}


		public Decal? GetDecalUnderWorldPoint(Vector2 worldPoint)
		{
			// The world point is turned into ship space through the node's transform, and the cell
			// holding that point is looked up.
			return this.GetDecalUnderShipPoint(Node.TransformPointFromWorld(worldPoint));
		}
		public Decal? GetDecalUnderShipPoint(Vector2 shipPoint)
		=> this[Ship.GetCellFromShipLoc(shipPoint)];

		/// <summary>
		/// Tests against the tree's rectangles, which span each decal's full cell area whether or
		/// not it has a quad.
		/// </summary>
		public bool IntersectsWithLocalShape<T>(T localShape) where T : struct, I2DShape
		=> _decalsTree.HasIntersectsWith(localShape);
		public bool IntersectsWithLocalShape(I2DShape localShape)
		{
			if(localShape == null)
				throw new ArgumentNullException("localShape");

			return _decalsTree.HasIntersectsWith(localShape);
		}
		public IEnumerable<Decal> FindIntersectsWithLocalShape<T>(T localShape) where T : struct, I2DShape
		=> _decalsTree.FindIntersectsWith(localShape)
		.Select(geo => geo.Object.Decal);
		public IEnumerable<Decal> FindIntersectsWithLocalShape(I2DShape localShape)
		{
			if(localShape == null)
				throw new ArgumentNullException("localShape");

			return _decalsTree.FindIntersectsWith(localShape)
				.Select(geo => geo.Object.Decal);
		}
		/// <summary>
		/// Results are appended to found, which is not cleared first. The pooled list goes back
		/// when the using block ends.
		/// </summary>
		public void FindIntersectsWithLocalShape<T>(T localShape, ICollection<Decal> found) where T : struct, I2DShape
		{
			if(found == null)
				throw new ArgumentNullException("found");

			using(var l = TempList<Geo<DecalState, Rect>>.Alloc()) {
				_decalsTree.FindIntersectsWith(localShape, l);
				for(int i = 0; i < l.Count; i++)
					found.Add(l[i].Object.Decal);
			}
		}
		public void FindIntersectsWithLocalShape(I2DShape localShape, ICollection<Decal> found)
		{
			if(localShape == null)
				throw new ArgumentNullException("localShape");
			if(found == null)
				throw new ArgumentNullException("found");

			using(var l = TempList<Geo<DecalState, Rect>>.Alloc()) {
				_decalsTree.FindIntersectsWith(localShape, l);
				for(int i = 0; i < l.Count; i++)
					found.Add(l[i].Object.Decal);
			}
		}

		public bool IntersectsWithWorldShape<T>(T worldShape) where T : struct, I2DShape
		{
			// The world shape is moved into ship-local space, and the local overload gives the
			// answer.
			T localShape = Ship.TransformShapeFromWorld(worldShape);
			return this.IntersectsWithLocalShape(localShape);
		}
		public bool IntersectsWithWorldShape(I2DShape worldShape)
		{
			if(worldShape == null)
				throw new ArgumentNullException(nameof(worldShape));

			// The cast to IShape selects the transform overload for interface shapes, and the
			// result is cast back to I2DShape.
			I2DShape localShape = (I2DShape)Ship.TransformShapeFromWorld((IShape)worldShape);
			return IntersectsWithLocalShape(localShape);
		}
		public IEnumerable<Decal> FindIntersectsWithWorldShape<T>(T worldShape) where T : struct, I2DShape
		{
			T localShape = Ship.TransformShapeFromWorld(worldShape);
			return this.FindIntersectsWithLocalShape(localShape);
		}
		public IEnumerable<Decal> FindIntersectsWithWorldShape(I2DShape worldShape)
		{
			if(worldShape == null)
				throw new ArgumentNullException(nameof(worldShape));

			I2DShape localShape = (I2DShape)Ship.TransformShapeFromWorld((IShape)worldShape);
			return FindIntersectsWithLocalShape(localShape);
		}
		public void FindIntersectsWithWorldShape<T>(T worldShape, ICollection<Decal> found) where T : struct, I2DShape
		{
			T localShape = Ship.TransformShapeFromWorld(worldShape);
			this.FindIntersectsWithLocalShape(localShape, found);
		}
		public void FindIntersectsWithWorldShape(I2DShape worldShape, ICollection<Decal> found)
		{
			if(worldShape == null)
				throw new ArgumentNullException(nameof(worldShape));

			I2DShape localShape = (I2DShape)Ship.TransformShapeFromWorld((IShape)worldShape);
			FindIntersectsWithLocalShape(localShape, found);
		}

		/// <summary>
		/// Yields decals that share the selection's ID but are not equal to it. Unless
		/// dontCheckOrientation is set, the rotation and both flips must match as well.
		/// </summary>
		public IEnumerable<Decal> GetDecalsMatchingSelection(Decal selectedDecal, bool dontCheckOrientation)
		{
			var v = _decalsByTopLeft.Values;
			foreach(var ds in v) {
				var d = ds.Decal;
				if(d != selectedDecal && d.ID == selectedDecal.ID)
					if(dontCheckOrientation
						|| (d.Rotation == selectedDecal.Rotation
						&& d.FlipX == selectedDecal.FlipX && d.FlipY == selectedDecal.FlipY)
					)
						yield return d;
			}
		}


		private void OnPartAdded(Part part)
		{
			// A part lies within one cell of a decal exactly when a decal cell lies within one
			// cell of the part. Scanning the part's inflated rectangle therefore finds every decal
			// that the AddDecal rule would now draw.
			IntRect rect = part.Rect.Inflate(1, 1);
			for(int r = rect.Top; r < rect.Bottom; r++)
				for(int c = rect.Left; c < rect.Right; c++) {
					var loc = new IntVector2(c, r);
					if(_decalsByCell.TryGetValue(loc, out DecalState d))
						if(d.Primitive == null)
							CreatePrimitive(d);
				}
		}
		private void OnPartRemoved(Part part)
		{
			// The set visits a multi-cell decal only once. Each decal is then checked again
			// against the ship's parts and loses its quad only if no part lies within one cell of
			// it.
			using(var set = TempHashSet<DecalState>.Alloc()) {
				IntRect rect = part.Rect.Inflate(1, 1);
				for(int r = rect.Top; r < rect.Bottom; r++)
					for(int c = rect.Left; c < rect.Right; c++) {
						var loc = new IntVector2(c, r);
						if(_decalsByCell.TryGetValue(loc, out DecalState d))
							if(d.Primitive != null)
								set.Add(d);
					}

				foreach(var d in set) {
					var rect2 = new IntRect(d.Decal.Location, Rules.RoofDecals[d.Decal.ID].GetSize(d.Decal.Rotation));
					if(!this.Ship.Parts.HasPartAt(rect2.Inflate(1, 1))) {
						d.Primitive.Dispose();
						d.Primitive = null;
					}
				}
			}
		}

		private void CreatePrimitive(DecalState ds)
		{
			RoofDecalInfo ri = Rules.RoofDecals[ds.Decal.ID];
			IntRect r = new IntRect(ds.Decal.Location, ri.GetSize(ds.Decal.Rotation));
			// The quad spans the decal's cell rectangle and uses the rule's UV rectangle. Flip and
			// rotation change only the UVs, not where the quad sits.
			Quad q = new Quad(r, ri.UVRect);
			ds.Decal.FlipAndRotateUVs(ref q);
			// The primitive is stored on the state so that RemoveDecal or OnPartRemoved can
			// dispose it later.
			ds.Primitive = _decalQuads.CreatePrimitive(q);
		}
	}
}
