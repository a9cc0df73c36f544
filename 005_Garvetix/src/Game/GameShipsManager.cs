/*
 * Holds the game's ships and keeps that list in step with the scene. Add and Remove raise events
 * before and after they set the ship's Parent, and ReadFrom passes each deserialized ship through
 * Add. The spatial queries first ask Game.BoundedRenderables for candidates by bounding rect. Each
 * hit is cast to ShipRenderer, checked against the optional condition and then tested exactly
 * against the ship's parts, unless approximate is set. After every update, ships whose Exists is
 * false and that the game mode allows to cull are removed and disposed. A nested component gives
 * each ship's crew quads an upload hint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garvetix.Ships;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Geometry.Containers;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Matrix = Halfling.Graphics.Matrix;
using Type = System.Type;

namespace Garvetix.Game {
	/// <summary>
	/// Enumeration hands out the internal List's enumerator, so adding or removing ships while
	/// iterating throws.
	/// </summary>
	internal class GameShipsManager : IReadOnlyCollection<Ship> {
		public event Action<Ship> Adding;
		public event Action<Ship> Added;
		public event Action<Ship> Removing;
		public event Action<Ship> Removed;

		public GameRoot Game { get; }
		public int Count => _ships.Count;
		/// <summary>
		/// This is a lazy query: it reflects the list when it is enumerated, not when the property
		/// is read.
		/// </summary>
		public IEnumerable<Ship> LocalPlayerShips => _ships.Where(s => s.IsLocalPlayerShip);
		private readonly List<Ship> _ships = new();

		public GameShipsManager(GameRoot game) {
			if (game == null) throw new ArgumentNullException(nameof(game));
			Game = game;
			game.Components.Add(new CrewQuadUploader(this));
			game.AfterUpdate += OnAfterUpdate;
		}

		public void WriteTo(GenericSerialWriter writer) {
			if (writer == null) throw new ArgumentNullException(nameof(writer));
			writer.Write(_ships);
		}
		public void ReadFrom(GenericSerialReader reader) {
			if (reader == null) throw new ArgumentNullException(nameof(reader));
			// Each ship read goes through Add, so it raises Adding and Added and gets its Parent
			// set, the same as a live add.
			var ships = reader.Read<Ship[]>();
			foreach (var ship in ships) Add(ship);
		}

		public void Add(Ship ship) {
			if (ship == null) throw new ArgumentNullException(nameof(ship));
			// Any non-null Root fails this check, even this scene's own. Adding the same ship
			// twice therefore throws instead of listing it twice.
			if (ship.Root != null) throw new InvalidOperationException("The specified ship is already part of another scene.");
			Adding?.Invoke(ship);
			_ships.Add(ship);
			ship.Parent = Game;
			Added?.Invoke(ship);
		}

		public void Remove(Ship ship, bool dispose) {
			if (ship == null) throw new ArgumentNullException(nameof(ship));
			if (ship.Root != Game) throw new InvalidOperationException("The specified ship is not part of this scene.");
			Removing?.Invoke(ship);
			_ships.Remove(ship);
			ship.Parent = null;
			Removed?.Invoke(ship);
			// Disposal comes after Removed fires, so Removed handlers still see a ship that is not
			// disposed.
			if (dispose) ship.Dispose();
		}

		/// <summary>
		/// Each ship is disposed but stays in the list with its Parent unchanged, and no Removing
		/// or Removed events fire.
		/// </summary>
		public void DisposeAll() {
			foreach (var ship in _ships) {
				ship.Dispose();
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => _ships.GetEnumerator();
		public IEnumerator<Ship> GetEnumerator() => _ships.GetEnumerator();

		public void FindIntersectingWith(RotRect worldRect, ICollection<Ship> found, Predicate<Ship> condition = null) {
			if (found == null) throw new ArgumentNullException(nameof(found));
			// The pooled temp list is released when the using scope ends. The index returns
			// candidates by bounding rect only, and the parts test below narrows them.
			using var renderables = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
			Game.BoundedRenderables.FindIntersectsWith(worldRect, renderables, SceneRoot.BoundingRectLevel);
			for (var i = 0; i < renderables.Count; i++) {
				var geo = renderables[i];
				// Every renderable the index returns at BoundingRectLevel has to be a ShipRenderer
				// for this cast to succeed.
				var ship = ((ShipRenderer)geo.Object).Ship;
				if (condition == null || condition(ship)) {
					if (ship.Parts.IntersectsWithWorldShape(worldRect))
						found.Add(ship);
				}
			}
		}

		/// <summary>
		/// With approximate set, a bounding-rect hit alone is enough and the parts test is skipped.
		/// GetOnScreen relies on this.
		/// </summary>
		public void FindIntersectingWith(I2DShape worldShape, ICollection<Ship> found, bool approximate = false, Predicate<Ship> condition = null) {
			if (found == null) throw new ArgumentNullException(nameof(found));
			using var renderables = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
			Game.BoundedRenderables.FindIntersectsWith(worldShape, renderables, SceneRoot.BoundingRectLevel);
			for (var i = 0; i < renderables.Count; i++) {
				var geo = renderables[i];
				var ship = ((ShipRenderer)geo.Object).Ship;
				if (condition == null || condition(ship)) {
					if (approximate || ship.Parts.IntersectsWithWorldShape(worldShape))
						found.Add(ship);
				}
			}
		}

		/// <summary>
		/// Returns the first ship, in the index's result order, whose parts contain the point, or
		/// null when none does. When ships overlap, that order decides which one is returned.
		/// </summary>
		public Ship FindUnderPoint(Vector2D worldPoint, Predicate<Ship> condition = null) {
			using var renderables = TempList<Geo<IRenderableSceneObject, Rect>>.Alloc();
			Game.BoundedRenderables.FindIntersectsWith(worldPoint, renderables, SceneRoot.BoundingRectLevel);
			for (var i = 0; i < renderables.Count; i++) {
				var geo = renderables[i];
				var ship = ((ShipRenderer)geo.Object).Ship;
				if (condition == null || condition(ship)) {
					if (ship.Parts.IntersectsWithWorldShape(worldPoint)) return ship;
				}
			}
			return null;
		}

		public void GetOnScreen(ICollection<Ship> found, Predicate<Ship> condition = null) => FindIntersectingWith(Game.WorldViewRect, found, approximate: true, condition);
		/// <summary>
		/// This scans every ship instead of the spatial index and tests a circle around the ship.
		/// Example: center (0,0) and bounding radius 5 against a view rect starting at x=3 gives an
		/// overlap, so the ship is not counted as off screen.
		/// </summary>
		public void GetOffScreen(ICollection<Ship> found, Predicate<Ship> condition = null) {
            for (var i = 0; i < _ships.Count; i++) {
                Ship ship = _ships[i];
				var sphere = new Circle(ship.WorldCenter, ship.Parts.BoundingRadius);
				if (condition == null || condition(ship)) {
					if (!sphere.IntersectsWith(Game.WorldViewRect)) {
						found.Add(ship);
					}
				}
			}
		}
		
		public void GetInControlGroup(int group, ICollection<Ship> found, Predicate<Ship> condition = null) {
			if (found == null) throw new ArgumentNullException(nameof(found));
			foreach (var ship in _ships) {
				if (ship.Metadata.ControlGroups.Contains(group)) {
					if (condition == null || condition(ship)) found.Add(ship);
				}
			}
		}

		/// <summary>
		/// Returns at the first ship in the group that passes the condition.
		/// </summary>
		public bool HasControlGroup(int group, Predicate<Ship> condition = null) {
			foreach (var ship in _ships) {
				if (ship.Metadata.ControlGroups.Contains(group)) {
					if (condition == null || condition(ship)) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Ships that are not in the group are left as they are.
		/// </summary>
		public void ClearControlGroup(int group) {
			foreach (var ship in _ships) {
				ship.Metadata.ControlGroups.Remove(group);
			}
		}

		private void OnAfterUpdate(object sender, UpdateEventArgs e) {
			CullEmptyShips();
		}

		private void CullEmptyShips() {
			List<Ship> shipsToCull = null;
			// Ships to cull are gathered first because Remove changes _ships, which would break
			// this enumeration. The list is only allocated when at least one ship qualifies.
			foreach (var ship in _ships.Where(s => !s.Exists && Game.Mode.AllowCullShip(s))) {
				if (shipsToCull == null) shipsToCull = new List<Ship>();
				shipsToCull.Add(ship);
			}
			if (shipsToCull != null) {
				foreach (var ship in shipsToCull) {
					Remove(ship, dispose: true);
				}
			}
		}

		private class CrewQuadUploader : Component {
			private readonly GameShipsManager _ships;
			public CrewQuadUploader(GameShipsManager ships) {
				_ships = ships;
				UpdateBucket = 11;
			}
			protected override void Update(SceneRoot root) {
				// The count is read once before the loop, so ships added during the uploads are
				// not visited in this pass.
				for (int i = _ships._ships.Count, j = 0; j < i; j++) {
					var ship = _ships._ships[j];
					ship.Renderer.CrewQuads.UploadHint();
				}
			}
		}
	}
}
