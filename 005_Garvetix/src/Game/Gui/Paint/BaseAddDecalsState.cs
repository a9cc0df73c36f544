/*
 * Previews and places decals for a paint tool. Each draw and each handled click calls Refresh,
 * which asks the subclass through UpdateAddedDecals for the decals under the cursor and adds
 * copies for the ship's mirror axes. Refresh then builds a PaintUpdateInfo that takes away covered
 * or grabbed decals and adds the new ones, and it sets _valid. DrawOverlayImpl draws that preview,
 * and InputImpl commits the same update through ApplyUpdate when the use-tool input fires, under
 * timing rules that the virtual hooks change. The pooled sets are created lazily and are returned
 * in OnDeselected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Paint
{
	abstract partial class BaseAddDecalsState : BaseDecalState
	{
		readonly Func<Ship, Color> _getDecalColor;
		/// <summary>
		/// The decals the subclass placed before mirroring. The base class never clears this set,
		/// so the subclass decides what it holds from one refresh to the next.
		/// </summary>
		TempHashSet<Decal> _unmirroredDecals;
		/// <summary>
		/// Holds the originals plus every mirrored copy that was kept; this is the set that is
		/// previewed and added.
		/// </summary>
		TempHashSet<Decal> _decals;
		/// <summary>
		/// Holds the update built by the last Refresh. It is released and allocated again on every
		/// refresh, and it is the one applied on a click.
		/// </summary>
		PaintUpdateInfo _pui;
		/// <summary>
		/// Holds the bounding rect of the originals first, then one rect for each mirror axis that
		/// was kept. It is used to reject overlapping mirrors and to record what a click placed.
		/// </summary>
		TempList<IntRect> _bounds;
		bool _valid;
		bool _forceRefresh;
		MirrorAxis _prevMirror;
		/// <summary>
		/// Holds the bounds placed since the tool went down, so a drag does not paint over its own
		/// earlier placements.
		/// </summary>
		TempHashSet<IntRect> _decalsAddedThisClick;
		/// <summary>
		/// Records whether the tool was held at the end of the last handled input; this lets a held
		/// or released tool keep acting after the press frame.
		/// </summary>
		protected bool _isPressed;

		/// <summary>
		/// shipMouseLoc is in ship space. The return value becomes _valid, and force is true on
		/// clicks, after selection and after a mirror change.
		/// </summary>
		protected abstract bool UpdateAddedDecals(Ship ship, Vector2 shipMouseLoc, HashSet<Decal> decals, bool force, out string cursorText);

		protected BaseAddDecalsState(GameRoot game, IPaintModeProvider paintModeProvider, Func<Ship, Color> getDecalColor, Func<DecalLayer> getLayer) : base(game, paintModeProvider, getLayer)
		{
			if (getDecalColor == null)
				throw new ArgumentNullException(nameof(getDecalColor));

			_getDecalColor = getDecalColor;
		}

		public sealed override void OnSelected()
		{
			_forceRefresh = true;
		}

		public sealed override void OnDeselected()
		{
			// Every pooled collection and the update go back to their pools, and the fields are
			// nulled so they are allocated again on next use. Clearing _isPressed stops a
			// reselected state from continuing an old drag.
			_unmirroredDecals?.Dispose();
			_unmirroredDecals = null;
			_decals?.Dispose();
			_decals = null;
			_pui?.Release();
			_pui = null;
			_bounds?.Dispose();
			_bounds = null;
			_decalsAddedThisClick?.Dispose();
			_decalsAddedThisClick = null;
			_isPressed = false;
		}

		protected override void DrawOverlayImpl()
		{
			// While the GUI has taken the mouse, the preview is hidden, except when the mouse is
			// over the toolbox's context buttons.
			if (Game.Gui.Reacted && !Game.Gui.ShipGui.PaintToolbox.IsMouseOverContextButtons)
				return;

			if (!Refresh(out var ship, false, out var cursorText))
				return;

			// Decal rects are in ship space, so drawing under the ship's transform puts them on
			// the hull.
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				if (Settings.ShowAutoRemovedDecals)
				{
					foreach (var dr in _pui.DecalsToRemove)
					{
						var d = dr.Decal;
						DrawRemoveDecalXRect(d.GetRect(ship.Rules));
					}
				}

				// The backings are drawn in their own pass before any decal image, so no backing
				// covers a decal that was drawn earlier. They are half-alpha black when the update
				// is valid and red when it is not.
				foreach (var d in _decals)
				{
					var rect = d.GetRect(ship.Rules);
					Rect quad = rect;

					DrawRect(quad,
						Color.Zero,
						_valid ? new Color(0, 0, 0, 0.5f) : new Color(1, 0, 0, 0.5f));
				}

				foreach (var d in _decals)
				{
					var rect = d.GetRect(ship.Rules);
					Rect quad = rect;

					var color = _getDecalColor(ship);

					// The roof decal rules, indexed by decal ID, give the UV rect and the atlas
					// sublayer. The material is set for each decal because decals can sit on
					// different atlas textures.
					var roofDecal = ship.Rules.Roofs.RoofDecals[d.ID];
					var q = new Quad(quad, color, roofDecal.UVRect);
					d.FlipAndRotateUVs(ref q);
					App.Graphics.SetToMaterial(ship.Rules.Roofs.AtlasTextures[roofDecal.SubLayerIndex]);
					App.Graphics.Draw(ref q);
				}

				if (!string.IsNullOrEmpty(cursorText))
					DrawTextUnderCursor(cursorText);
			}
		}

		protected override void InputImpl()
		{
			// Once the tool is no longer held, the click's record is forgotten, so the next press
			// may overwrite it.
			if (_decalsAddedThisClick != null && _decalsAddedThisClick.Count > 0 && !Inputs.Game.UseTool)
			{
				_decalsAddedThisClick.Clear();
			}
			bool executedOnRelease = ExecuteOnRelease();
			// Input is handled on a fresh press, or while a press is still running and the tool is
			// held. For release-run tools it is also handled on the release frame.
			if (Inputs.Game.UseTool.WasPressed || _isPressed && (Inputs.Game.UseTool || (executedOnRelease && Inputs.Game.UseTool.WasReleased)))
			{
				// The refresh is forced so the update matches the cursor at this moment rather
				// than at the last draw.
				if (!Refresh(out var ship, true, out _))
					return;

				if (!executedOnRelease || Inputs.Game.UseTool.WasReleased)
				{
					// A press-only tool acts on the press frame and not while it is being dragged.
					if (!ExecuteOnPressOnly() || Inputs.Game.UseTool.WasPressed)
					{
						if (_decalsAddedThisClick == null) _decalsAddedThisClick = TempHashSet<IntRect>.Alloc();

						// Example: dragging a 2x2 decal one tile to the right gives new bounds
						// that overlap the last placement, so nothing is placed until the cursor
						// has moved two tiles.
						if (_valid && !(PreventSameClickOverwrite() && _decalsAddedThisClick.Any(r => _bounds.Any(ir => r.IntersectsWith(ir)))))
						{
							ApplyUpdate(_pui);
							_decalsAddedThisClick?.AddRange(_bounds);
							// The preview is rebuilt against the ship that now holds the placed
							// decals.
							_forceRefresh = true;
						}
						else if (_decalsAddedThisClick.Count == 0)
						{
							// The error sound plays only when this click has placed nothing yet,
							// so a drag across blocked spots after a good placement stays quiet.
							PlayErrorSound();
						}
					}
				}

				_isPressed = Inputs.Game.UseTool;
			}
			else
			{
				_isPressed = false;
			}
		}

		/// <summary>
		/// Rebuilds the preview for the selected ship: the decals the subclass places under the
		/// cursor, their mirrored copies and the paint update that adds them (taking away the
		/// decals they cover). False when no ship this state may paint is selected.
		/// </summary>
		bool Refresh(out Ship ship, bool force, out string cursorText)
		{
			cursorText = null;
			ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null || !CanEdit(ship))
				return false;

			if (_unmirroredDecals == null) _unmirroredDecals = TempHashSet<Decal>.Alloc();
			if (_decals == null) _decals = TempHashSet<Decal>.Alloc();
			if (_bounds == null) _bounds = TempList<IntRect>.Alloc();

			// Mirroring is off, meaning no axis, when the ship disables paint mirroring.
			var mirror = ship.Metadata.PaintMirrorEnabled ? ship.Metadata.PaintMirrorAxis : default(MirrorAxis);
			// A newly selected state or a changed mirror setting rebuilds even when the cursor
			// has not moved.
			force |= _forceRefresh || mirror != _prevMirror;
			_forceRefresh = false;
			_prevMirror = mirror;

			var shipMouseLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
			_valid = UpdateAddedDecals(ship, shipMouseLoc, _unmirroredDecals, force, out cursorText);

			_decals.Clear();
			_bounds.Clear();
			if (_unmirroredDecals.Count > 0)
			{
				var shipRules = ship.Rules;
				var unmirroredBounds = IntRect.BoundRects(_unmirroredDecals.Select(d => d.GetRect(shipRules)));
				// The originals' bounds go first, so a mirrored copy overlapping them is dropped.
				_bounds.Add(unmirroredBounds);
				if (mirror != 0)
					MirrorDecals(ship, _unmirroredDecals, unmirroredBounds, _decals, _bounds, mirror);
				// The originals are merged in only after mirroring. While mirroring runs, the set
				// holds only copies, so each axis mirrors the originals plus the copies from
				// earlier axes.
				_decals.UnionWith(_unmirroredDecals);
			}
			else
			{
				// An empty placement can never be applied.
				_valid = false;
			}

			_pui?.Release();
			_pui = PaintUpdateInfo.Alloc(ship);
			var layer = _getLayer();
			// A grabbed decal counts only if the layer still has a decal at its cell.
			if (GrabbedDecalLoc is { } grabbedLoc && ship.DecalLayers[layer][grabbedLoc] is Decal grabbed)
			{
				_pui.TryRemoveDecal(layer, grabbed);
				foreach (var mirrored in GetMirroredDecals(ship, grabbed))
					_pui.TryRemoveDecal(layer, mirrored);
			}
			var allowOverwrite = Settings.PaintAllowOverwrite || ForceAllowOverwrite();
			foreach (var d in _decals)
			{
				var rect = d.GetRect(ship.Rules);
				// Decals may reach one tile past the largest hull, as the brushes allow.
				if (!ship.Rules.MaxBorders.Inflate(1).Contains(rect))
					_valid = false;
				// Decals covered by the new one are taken away; a covered decal equal to the new
				// one is not an overwrite, as adding it back cancels its removal.
				for (int y = rect.Top; y < rect.Bottom; y++)
				{
					for (int x = rect.Left; x < rect.Right; x++)
					{
						if (_pui.TryRemoveDecal(layer, new IntVector2(x, y), out var covered) && covered != d && !allowOverwrite)
							_valid = false;
					}
				}
			}
			foreach (var d in _decals)
				_pui.AddDecal(layer, d);

			return true;
		}

		/// <summary>
		/// usedTiles starts with the tiles of the originals. An axis whose mirrored bounds
		/// intersect any rect already in bounds is skipped entirely, unless AllowOverlappingMirrors
		/// is true. For example, a decal on the centerline mirrors onto itself, so only one decal
		/// is placed. Inside a kept axis, each copy that hits a used tile is dropped on its own.
		/// </summary>
		void MirrorDecals(Ship ship, HashSet<Decal> unmirroredDecals, IntRect unmirroredBounds, HashSet<Decal> mirroredDecals, List<IntRect> bounds, MirrorAxis mirror)
		{
			using (var usedTiles = TempHashSet<IntVector2>.Alloc())
			{
				// The results are ignored, so every original is kept. An original that overlaps an
				// earlier original marks nothing.
				foreach (var d in unmirroredDecals)
					CheckAndMarkTileUsed(d, ship, usedTiles);

				if ((mirror & MirrorAxis.Vertical) != 0)
				{
					var mirroredBoundsX = MirrorBoundsX(unmirroredBounds, ship);
					if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsX)))
					{
						MirrorDecalsX(unmirroredDecals, mirroredDecals, ship, usedTiles);
						bounds.Add(mirroredBoundsX);
					}
				}
				if ((mirror & MirrorAxis.Horizontal) != 0)
				{
					var mirroredBoundsY = MirrorBoundsY(unmirroredBounds, ship);
					if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsY)))
					{
						MirrorDecalsY(unmirroredDecals, mirroredDecals, ship, usedTiles);
						bounds.Add(mirroredBoundsY);
					}
				}
				if ((mirror & MirrorAxis.DiagonalNESW) != 0)
				{
					var mirroredBoundsNESW = MirrorBoundsNESW(unmirroredBounds, ship);
					if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsNESW)))
					{
						MirrorDecalsNESW(unmirroredDecals, mirroredDecals, ship, usedTiles);
						bounds.Add(mirroredBoundsNESW);
					}
				}
				if ((mirror & MirrorAxis.DiagonalNWSE) != 0)
				{
					var mirroredBoundsNWSE = MirrorBoundsNWSE(unmirroredBounds, ship);
					if (AllowOverlappingMirrors() || !bounds.Any(b => b.IntersectsWith(mirroredBoundsNWSE)))
					{
						MirrorDecalsNWSE(unmirroredDecals, mirroredDecals, ship, usedTiles);
						bounds.Add(mirroredBoundsNWSE);
					}
				}
			}
		}

		static IntRect MirrorBoundsX(IntRect unmirroredBounds, Ship ship)
		{
			var cl = ship.Metadata.GetPaintCenterlineX();
			return Ship.MirrorRectX(unmirroredBounds, cl);
		}

		static IntRect MirrorBoundsY(IntRect unmirroredBounds, Ship ship)
		{
			var cl = ship.Metadata.GetPaintCenterlineY();
			return Ship.MirrorRectY(unmirroredBounds, cl);
		}
		static IntRect MirrorBoundsNESW(IntRect unmirroredBounds, Ship ship)
		{
			var cl = ship.Metadata.GetPaintCenterlineNESW();
			return Ship.MirrorRectNESW(unmirroredBounds, cl);
		}
		static IntRect MirrorBoundsNWSE(IntRect unmirroredBounds, Ship ship)
		{
			var cl = ship.Metadata.GetPaintCenterlineNWSE();
			return Ship.MirrorRectNWSE(unmirroredBounds, cl);
		}

		/// <summary>
		/// The originals and the earlier copies are copied into a list first, because
		/// mirroredDecals gains items during the loop and a HashSet cannot change while it is being
		/// enumerated.
		/// </summary>
		static void MirrorDecalsX(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerlineX = ship.Metadata.GetPaintCenterlineX();
			using (var decalsToMirror = TempList<Decal>.Alloc())
			{
				decalsToMirror.AddRange(unmirroredDecals);
				decalsToMirror.AddRange(mirroredDecals);
				foreach (var d in decalsToMirror)
				{
					var mirrored = d.MirrorX(ship.Rules, centerlineX);
					if (CheckAndMarkTileUsed(mirrored, ship, usedTiles))
						mirroredDecals.Add(mirrored);
				}
			}
		}
		/// <summary>
		/// Works like MirrorDecalsX, across the Y centerline.
		/// </summary>
		static void MirrorDecalsY(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerlineY = ship.Metadata.GetPaintCenterlineY();
			using (var decalsToMirror = TempList<Decal>.Alloc())
			{
				decalsToMirror.AddRange(unmirroredDecals);
				decalsToMirror.AddRange(mirroredDecals);
				foreach (var d in decalsToMirror)
				{
					var mirrored = d.MirrorY(ship.Rules, centerlineY);
					if (CheckAndMarkTileUsed(mirrored, ship, usedTiles))
						mirroredDecals.Add(mirrored);
				}
			}
		}
		/// <summary>
		/// Works like MirrorDecalsX, across the NESW diagonal.
		/// </summary>
		static void MirrorDecalsNESW(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerlineNESW = ship.Metadata.GetPaintCenterlineNESW();
			using (var decalsToMirror = TempList<Decal>.Alloc())
			{
				decalsToMirror.AddRange(unmirroredDecals);
				decalsToMirror.AddRange(mirroredDecals);
				foreach (var d in decalsToMirror)
				{
					var mirrored = d.MirrorNESW(ship.Rules, centerlineNESW);
					if (CheckAndMarkTileUsed(mirrored, ship, usedTiles))
						mirroredDecals.Add(mirrored);
				}
			}
		}
		/// <summary>
		/// Works like MirrorDecalsX, across the NWSE diagonal.
		/// </summary>
		static void MirrorDecalsNWSE(HashSet<Decal> unmirroredDecals, HashSet<Decal> mirroredDecals, Ship ship, HashSet<IntVector2> usedTiles)
		{
			var centerlineNWSE = ship.Metadata.GetPaintCenterlineNWSE();
			using (var decalsToMirror = TempList<Decal>.Alloc())
			{
				decalsToMirror.AddRange(unmirroredDecals);
				decalsToMirror.AddRange(mirroredDecals);
				foreach (var d in decalsToMirror)
				{
					var mirrored = d.MirrorNWSE(ship.Rules, centerlineNWSE);
					if (CheckAndMarkTileUsed(mirrored, ship, usedTiles))
						mirroredDecals.Add(mirrored);
				}
			}
		}

		/// <summary>
		/// Works all or nothing: every tile is checked before any tile is marked. For example, a
		/// rect covering (4,0) and (5,0), where (5,0) is already used, returns false and leaves
		/// (4,0) unmarked. An empty rect returns true and marks nothing.
		/// </summary>
		static bool CheckAndMarkTileUsed(Decal decal, Ship ship, HashSet<IntVector2> tiles)
		{
			var r = decal.GetRect(ship.Rules);
			for (int y = r.Top; y < r.Bottom; y++)
			{
				for (int x = r.Left; x < r.Right; x++)
				{
					if (tiles.Contains(new IntVector2(x, y)))
						return false;
				}
			}
			for (int y = r.Top; y < r.Bottom; y++)
			{
				for (int x = r.Left; x < r.Right; x++)
				{
					tiles.Add(new IntVector2(x, y));
				}
			}
			return true;
		}

		/// <summary>
		/// The cell of a decal that was picked up to be moved; placing takes it (and its mirrored
		/// copies) off the ship in the same update.
		/// </summary>
		protected virtual IntVector2? GrabbedDecalLoc => null;

		/// <summary>
		/// When this returns false, Refresh fails, so there is neither a preview nor input.
		/// </summary>
		protected virtual bool CanEdit(Ship ship)
		{
			return true;
		}

		/// <summary>
		/// When this returns true, new decals may cover existing ones even if the overwrite setting
		/// is off.
		/// </summary>
		protected virtual bool ForceAllowOverwrite()
		{
			return false;
		}

		protected virtual bool PreventSameClickOverwrite()
		{
			return true;
		}

		/// <summary>
		/// Only the whole-axis bounds test is lifted; copies that hit used tiles are still dropped.
		/// </summary>
		protected virtual bool AllowOverlappingMirrors()
		{
			return false;
		}

		/// <summary>
		/// When this returns true, the update is applied on the frame the tool is released.
		/// </summary>
		protected virtual bool ExecuteOnRelease()
		{
			return false;
		}

		protected virtual bool ExecuteOnPressOnly()
		{
			return false;
		}
	}
}
