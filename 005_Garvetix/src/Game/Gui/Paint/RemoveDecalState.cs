/*
 * Lets the player erase decals from the selected ship's current layer with the paint brush,
 * picking the decals on the tiles the brush covers together with their mirrored copies. Each
 * overlay pass runs the same selection and tests every removal on an update that is never applied,
 * then marks each removable decal and shows any brush label under the cursor. The input pass does
 * the removal. It acts at once on a press or while the button is held, but in drag mode it waits
 * for the release. The class also supplies tile data to the brush through TileBrush.IBrushable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Paint
{
	internal class RemoveDecalState : BaseDecalState, TileBrush.IBrushable
	{
		/// <summary>
		/// True while the button is held after a press handled here; it lets a hold or release
		/// continue the action and keeps the start tile fixed mid-drag.
		/// </summary>
		bool _isPressed;
		IntVector2 _startLoc;
		/// <summary>
		/// Tile where the last shape ended, which is null until the first release.
		/// </summary>
		IntVector2? _appendStartLoc;

		public override bool IsBrushCompatible => true;

		public RemoveDecalState(GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer)
			: base(game, paintModeProvider, getLayer)
		{ }

		protected override void DrawOverlayImpl()
		{
			// No overlay is drawn when the GUI has already handled input this frame.
			if (Game.Gui.Reacted) return;

			var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null)
				return;

			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			using (var decals = TempHashSet<Decal>.Alloc())
			using (var sb = TempStringBuilder.Alloc(out var builder))
			{
				GetDecalsToRemove(ship, decals, builder);

				if (decals.Count > 0)
				{
					// This update is only used to test each removal and is never applied, so only
					// removable decals get marked.
					using (var info = PaintUpdateInfo.Alloc(ship))
					{
						foreach (var decal in decals)
						{
							if (info.TryRemoveDecal(_getLayer(), decal, addToHistory: false, performUpdate: false))
							{
								var rect = decal.GetRect(ship.Rules);
								Rules.RemoveDecalNineSlice.Draw(rect, Direction.Zero, Color.White, 1);
								DrawRemoveDecalXRect(rect);
							}
						}
					}
				}

				if (builder.Length > 0)
					BaseSelectionState.DrawTextUnderCursor(builder.ToString(), immediate: true);
			}
		}

		protected override void InputImpl()
		{
			Game.Cursor = Rules.RemoveDecalCursor;

			var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null)
				return;

			var dragMode = _paintModeProvider.Brush.UseDragMode;
			// This branch runs on a new press, or while a press is still held, or in drag mode on
			// the release that ends it.
			if (Inputs.Game.UseTool.WasPressed || (_isPressed && (Inputs.Game.UseTool || (dragMode && Inputs.Game.UseTool.WasReleased))))
			{
				using (var info = PaintUpdateInfo.Alloc(ship))
				using (var decals = TempHashSet<Decal>.Alloc())
				{
					GetDecalsToRemove(ship, decals, null);

					if (decals.Count > 0)
					{
						// In drag mode nothing is removed until release; while the button is held
						// only the selection is refreshed.
						if (!dragMode || Inputs.Game.UseTool.WasReleased)
						{
							var layer = _getLayer();
							foreach (var decal in decals)
								info.TryRemoveDecal(layer, decal, addToHistory: false, performUpdate: false);

							ApplyUpdate(info);
						}
					}

					// This becomes false after a release, so the next frame falls through to the
					// else branch.
					_isPressed = Inputs.Game.UseTool;
				}
			}
			else
				_isPressed = false;
		}

		/// <summary>
		/// Collects the layer's decals on the brush's tiles, with their mirrored copies. In drag
		/// mode the shape runs from the press tile (or, in append mode, the end of the last shape)
		/// to the cursor tile. The brush may add a label to cursorText when that is non-null.
		/// </summary>
		void GetDecalsToRemove(Ship ship, HashSet<Decal> decals, StringBuilder cursorText)
		{
			var brush = _paintModeProvider.Brush;
			var curLoc = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc) + brush.CursorOffset);
			// The start tile follows the cursor until a press fixes it, or it jumps to the last
			// end tile in append mode.
			if (Inputs.Game.UseTool.WasPressed || !_isPressed)
			{
				_startLoc = Inputs.Design.AppendShapeMode && _appendStartLoc.HasValue ? _appendStartLoc.Value : curLoc;
			}
			if (Inputs.Game.UseTool.WasReleased)
			{
				_appendStartLoc = curLoc;
			}

			var layer = ship.DecalLayers[_getLayer()];
			using (var tiles = TempList<IntVector2>.Alloc())
			{
				// Brushes without drag mode get the cursor tile as both ends of the shape.
				brush.GetTiles(brush.UseDragMode ? _startLoc : curLoc, curLoc, tiles, ship, this, cursorText);
				foreach (var tile in tiles)
				{
					// Add returns false for a decal already found, so a decal that spans several
					// tiles gets its mirrored copies added only once.
					if (layer[tile] is Decal decal && decals.Add(decal))
					{
						foreach (var mirrored in GetMirroredDecals(ship, decal))
							decals.Add(mirrored);
					}
				}
			}
		}

		bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
		{
			// A tile outside the grown borders is prohibited only if it holds no decal, so stray
			// decals out there can still be erased.
			inBounds = ship.Rules.MaxBorders.Inflate(1).Contains(tile);
			return (!inBounds && !ship.DecalLayers[_getLayer()].HasDecalAt(tile));
		}

		object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
		{
			var t = ship.DecalLayers[_getLayer()][tile];
			// A tile's type is its decal's ID, or null when the tile is empty.
			return t?.ID;
		}
	}
}
