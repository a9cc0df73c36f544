/*
 * Lets the player select, copy, cut, delete and paste the decals on the single selected ship's
 * current decal layer. Selection lives in an instance set, while the clipboard is held in static
 * fields, so it outlives any one instance of this state. When a paste is started, a
 * PasteDecalsState becomes the grabbed state, and drawing and context buttons are passed to it
 * until it is cancelled or finishes. Each button handler culls stale decals from the selection
 * first, so only decals still on the ship are copied or deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Gui;
using Halfling.Collections;
using Halfling.Graphics;
using Halfling.Geometry;
using Halfling.Diagnostics;
using Halfling.Pooling;

namespace Garvetix.Game.SelectionStates
{
	/// <summary>
	/// Also acts as the brushable target for its own fill brush, so a contiguous click can flood
	/// across adjacent tiles that carry decals.
	/// </summary>
	internal class SelectDecalsState : BaseDecalState, TileBrush.IBrushable
	{
		// What we last copied.
		private static readonly List<Decal> s_copiedDecals = new List<Decal>();
		
		// Having this state-static state is kind of a dirty, hardcoded hack. It should be instance state,
		// but the biggest reason it's not is that we use a static List for s_copiedDecals above. To maintain
		// whatever Garvetix behavior it was having, it is being kept as static state for now.
		private static ShipRules s_copiedShipRules;

		/// <summary>
		/// Called each time ClearOnEscape is read, so the answer can change while the state is
		/// active.
		/// </summary>
		private readonly Func<bool> _clearOnEscape;
		/// <summary>
		/// Not used for drawing here; it is handed on to each PasteDecalsState this state creates.
		/// </summary>
		private readonly Func<Ship, Color> _getDecalColor;
		
		// What we've currently selected.
		private readonly HashSet<Decal> _selectedDecals = new HashSet<Decal>();
		
		// What we are tentatively selecting prior to releasing the mouse.
		private RotRect? _frSelectionRect;

		/// <summary>
		/// The cancel button is only offered while a grabbed state exists; the other four are only
		/// offered when there is none.
		/// </summary>
		private readonly ImageButton _cancelBtn;
		private readonly ImageButton _copyBtn;
		private readonly ImageButton _cutBtn;
		private readonly ImageButton _deleteBtn;
		private readonly ImageButton _pasteBtn;

		private bool _canSelect = true;

		/// <summary>
		/// Used only by GetDecalsToSelect for contiguous selection, with this object passed in as
		/// the IBrushable.
		/// </summary>
		private readonly FillTileBrush _fillBrush = new FillTileBrush();

		public override bool ClearOnEscape { get { return _clearOnEscape(); } }
		
		private BaseDecalState p_grabbedState;
		/// <summary>
		/// The setter is a no-op when the value is unchanged. Otherwise it deselects the old state
		/// and unsubscribes from it before storing the new one, then selects and subscribes to the
		/// new one, so at most one grabbed state ever has OnGrabStateExecuted attached.
		/// </summary>
		public BaseDecalState GrabbedState
		{
			get { return p_grabbedState; }
			private set
			{
				if (value != p_grabbedState)
				{
					if (p_grabbedState != null)
					{
						p_grabbedState.OnDeselected();
						p_grabbedState.Executed -= OnGrabStateExecuted;
					}

					p_grabbedState = value;

					if (p_grabbedState != null)
					{
						p_grabbedState.OnSelected();
						p_grabbedState.Executed += OnGrabStateExecuted;
					}
				}
			}
		}

		/// <summary>
		/// Both delegates are required and throw ArgumentNullException when null. The buttons are
		/// built once here and reused every time GetContextButtons runs.
		/// </summary>
		public SelectDecalsState(GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer,
			Func<bool> clearOnEscape, Func<Ship, Color> getDecalColor) :
			base(game, paintModeProvider, getLayer)
		{
			if (clearOnEscape == null)
			{
				throw new ArgumentNullException(nameof(clearOnEscape));
			}
			if (getDecalColor == null)
			{
				throw new ArgumentNullException(nameof(getDecalColor));
			}

			_clearOnEscape = clearOnEscape;
			_getDecalColor = getDecalColor;


			_cancelBtn = new ImageButton(Rules.CancelPasteDecalsSprite, WidgetRules.Instance.HudImageButton);
			_cancelBtn.Size = new Vector2(50, 50);
			_cancelBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CancelPasteTip");
			_cancelBtn.Clicked += OnCancelClicked;

			_copyBtn = new ImageButton(Rules.CopyDecalsSprite, WidgetRules.Instance.HudImageButton);
			_copyBtn.Size = new Vector2(50, 50);
			_copyBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CopyTip");
			_copyBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
			_copyBtn.Hotkey = Inputs.Design.CopySelected;
			_copyBtn.Clicked += OnCopyClicked;

			_cutBtn = new ImageButton(Rules.CutDecalsSprite, WidgetRules.Instance.HudImageButton);
			_cutBtn.Size = new Vector2(50, 50);
			_cutBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/CutTip");
			_cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
			_cutBtn.Hotkey = Inputs.Design.CutSelected;
			_cutBtn.Clicked += OnCutClicked;

			_deleteBtn = new ImageButton(Rules.DeleteDecalsSprite, WidgetRules.Instance.HudImageButton);
			_deleteBtn.Size = new Vector2(50, 50);
			_deleteBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/DeleteTip");
			_deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected");
			_deleteBtn.Hotkey = Inputs.Design.Delete;
			_deleteBtn.Clicked += OnDeleteClicked;

			_pasteBtn = new ImageButton(Rules.PasteDecalsSprite, WidgetRules.Instance.HudImageButton);
			_pasteBtn.Size = new Vector2(50, 50);
			_pasteBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/PasteTip");
			_pasteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsCopied");
			_pasteBtn.Clicked += OnPasteClicked;
		}

		/// <summary>
		/// Setting GrabbedState to null goes through the setter, so any active paste state also
		/// gets OnDeselected.
		/// </summary>
		public override void OnDeselected()
		{
			GrabbedState = null;
			_selectedDecals.Clear();
			_frSelectionRect = null;
		}

		/// <summary>
		/// Returns true only when it dropped a grabbed state; the current selection is kept, and
		/// with no grabbed state nothing changes.
		/// </summary>
		public override bool TryReset()
		{
			if (GrabbedState != null)
			{
				GrabbedState = null;
				_frSelectionRect = null;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Rebuilt on each call, so the enabled state and disabled-icon shader of each button are
		/// refreshed from the current selection and clipboard every time.
		/// </summary>
		public override void GetContextButtons(List<Widget> btns)
		{
			base.GetContextButtons(btns);

			if (GrabbedState != null)
			{
				btns.Add(_cancelBtn);
				GrabbedState.GetContextButtons(btns);
			}
			else
			{
				Ship selectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
				// Culling first means the Count checks below count only decals still present on
				// the ship.
				CullSelectedDecals();

				btns.Add(_copyBtn);
				btns.Add(_cutBtn);
				btns.Add(_deleteBtn);
				btns.Add(_pasteBtn);

				_copyBtn.SelfInputActive = _selectedDecals.Count > 0;
				_cutBtn.SelfInputActive = _selectedDecals.Count > 0;
				_deleteBtn.SelfInputActive = _selectedDecals.Count > 0;
				// Paste is enabled only when the copied decals came from a ship with the same
				// ShipRules as the selected one, so decal tiles and rects stay valid for that
				// ship. With no single selected ship, paste is disabled.
				_pasteBtn.SelfInputActive = selectedShip != null && selectedShip.Rules == s_copiedShipRules && s_copiedDecals.Count > 0;

				// A null shader draws the icon normally; inactive buttons get the shared
				// disabled-icon shader.
				_copyBtn.ImageSprite.Shader = _copyBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				_cutBtn.ImageSprite.Shader = _cutBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				_deleteBtn.ImageSprite.Shader = _deleteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				_pasteBtn.ImageSprite.Shader = _pasteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			}
		}

		/// <summary>
		/// Adds to any existing selection without clearing it. With no single selected ship nothing
		/// is added, but any grabbed state is still dropped.
		/// </summary>
		public void SelectAll()
		{
			Ship selectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (selectedShip != null)
			{
				foreach (Decal decal in selectedShip.GetDecalsLayer(_getLayer()))
				{
					_selectedDecals.Add(decal);
				}
			}
			GrabbedState = null;
		}

		/// <summary>
		/// Returns false and changes nothing when the clipboard is empty. Otherwise it hands the
		/// static clipboard list and its ship rules to a new paste state, then clears the selection
		/// and pending rectangle so they are not drawn under the paste.
		/// </summary>
		public bool SwitchToPasteMode(Vector2 mouseLocOffset = default)
		{
			if (s_copiedDecals.Count > 0)
			{
				GrabbedState = new PasteDecalsState(Game, s_copiedShipRules, _paintModeProvider, _getDecalColor, _getLayer,
					s_copiedDecals, mouseLocOffset);
				_selectedDecals.Clear();
				_frSelectionRect = null;
				return true;
			}
			return false;
		}

		protected override void DrawUnderlayImpl()
		{
			// With no grabbed state there is no underlay to draw.
			GrabbedState?.DrawUnderlay();
		}

		protected override void DrawOverlayImpl()
		{
			if (GrabbedState != null)
			{
				GrabbedState.DrawOverlay();
			}
			else
			{
				// Culled before drawing, so outlines never appear for decals that have been
				// removed from the ship.
				CullSelectedDecals();

				Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
				if (ship == null)
				{
					return;
				}

				// Draw outlines around selected decals.
				if(_selectedDecals.Count > 0)
				{
					// Outlines are hidden while a selection drag is held down, unless append is
					// also held or the GUI has taken the input, so a fresh drag shows only its
					// tentative set.
					if(!Inputs.Game.Selection.IsDown || Inputs.Game.AppendSelection.IsDown || Game.Gui.Reacted)
					using(App.Graphics.PushTransformMultiply(ship.WorldTransform))
					{
						foreach (Decal decal in _selectedDecals)
						{
							Rules.SelectedDecalNineSlice.Draw(decal.GetRect(ship.Rules), Direction.Zero, Color.White, 0f, 1f);

							// A mirrored counterpart gets its own nine-slice only when it is not
							// itself selected; otherwise its normal selected outline already
							// covers it.
							foreach (Decal mirroredDecal in GetMirroredDecals(ship, decal))
							{
								if (!_selectedDecals.Contains(mirroredDecal))
								{
									Rules.SelectedMirroredDecalNineSlice.Draw(mirroredDecal.GetRect(ship.Rules),
										Direction.Zero, Color.White, 0f, 1f);
								}
							}
						}
					}					
				}

				// Draws the decals that would be selected if the mouse were released now, found
				// with the same query the release uses.
				if (_frSelectionRect.HasValue)
				{
					// Draw outlines around tentatively selected decals.
					using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
					using (var tentativeDecals = TempHashSet<Decal>.Alloc())
					{
						GetDecalsToSelect(ship, tentativeDecals);

						foreach (Decal decal in tentativeDecals)
						{
							Rules.TentativeSelectedDecalNineSlice.Draw(decal.GetRect(ship.Rules), Direction.Zero, Color.White, 0f,
								1f);

							foreach (Decal mirroredDecal in GetMirroredDecals(ship, decal))
							{
								if (!tentativeDecals.Contains(mirroredDecal))
								{
									Rules.TentativeSelectedMirroredDecalNineSlice.Draw(mirroredDecal.GetRect(ship.Rules),
										Direction.Zero, Color.White, 0f, 1f);
								}
							}
						}
					}
				}

				// Draw the selection rectangle itself.
				if(_frSelectionRect != null && _frSelectionRect.Value.Size.Length >= .01f)
				{
					// Regularize normalizes the frame-space rectangle before it is mapped to world
					// space, matching the shape that GetDecalsToSelect queries.
					RotRect rect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
					App.Graphics.SetToMaterial(Rules.DecalSelectionFillSprite);
					App.Graphics.Draw(new Quad(rect, Rules.DecalSelectionFillSprite));
					App.Graphics.SetToMaterial(Rules.DecalSelectionOutlineSprite);
					App.Graphics.Draw(new Seg(rect.Edge1, Rules.DecalSelectionOutlineSprite.VertexColor,
						Rules.DecalSelectionOutlineSprite.UVRect.LeftEdge));
					App.Graphics.Draw(new Seg(rect.Edge2, Rules.DecalSelectionOutlineSprite.VertexColor,
						Rules.DecalSelectionOutlineSprite.UVRect.TopEdge));
					App.Graphics.Draw(new Seg(rect.Edge3, Rules.DecalSelectionOutlineSprite.VertexColor,
						Rules.DecalSelectionOutlineSprite.UVRect.RightEdge));
					App.Graphics.Draw(new Seg(rect.Edge4, Rules.DecalSelectionOutlineSprite.VertexColor,
						Rules.DecalSelectionOutlineSprite.UVRect.BottomEdge));
				}
			}
		}
		
		/// <summary>
		/// Requires _frSelectionRect to have a value. Results are added to the set passed in rather
		/// than replacing its contents.
		/// </summary>
		private void GetDecalsToSelect(Ship ship, HashSet<Decal> decals)
		{
			RotRect frLocalFrSelectionRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
			DecalsManager decalsManager = ship.GetDecalsLayer(_getLayer());

			// If the size is small, we just want the one decal under the mouse.
			if (frLocalFrSelectionRect.Size.Length < 0.01f &&
				Inputs.Design.ContiguousSelectionMode.IsDown) // CTRL+Click selects everything between, CTRL+Drag does not
			{
				// The click point is moved into ship-local space and snapped to a one-by-one tile,
				// which seeds the fill as both start and end tile.
				var pt = ship.TransformPointFromWorld(frLocalFrSelectionRect.Location);
				var clickedTile = GetPartLoc(pt, IntVector2.One);

				using (var tiles = TempList<IntVector2>.Alloc())
				{
					// The brush consults IsProhibitedTile and GetTileType below, which treat tiles
					// without a decal as prohibited and report each decal's ID as the tile type.
					_fillBrush.GetTiles(clickedTile, clickedTile, tiles, ship, this);

					for (int i = 0; i < tiles.Count; i++)
					{
						// Pattern matching skips tiles that the fill returned but that have no
						// decal.
						if (decalsManager[tiles[i]] is { } decal)
							decals.Add(decal);
					}
				}
			}
			else
			{
				decalsManager.FindIntersectsWithWorldShape(frLocalFrSelectionRect, decals);

				// Under the 0.01 threshold the drag counts as a click, which allows the
				// select-same-type gesture.
				if(frLocalFrSelectionRect.Size.Length < 0.01f)
				{
					// Fires only on the release frame of the same-type input with append held, and
					// only if the clicked decal is already selected, so clicking an unselected
					// decal does not spread.
					if (Inputs.Game.SelectSameTypedParts.WasReleased && Inputs.Game.AppendSelection.IsDown && decals.Count >= 1 &&
						_selectedDecals.Contains(decals.GetAnyItem())) // Don't retrigger every frame, stop if we deselected
					{
						decals.AddRange(decalsManager.GetDecalsMatchingSelection(
							decals.First(),
							Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased));
					}
				}
			}
		}

		
		// Do before any public facing method.
		private void CullSelectedDecals()
		{
			// With a ship, only decals the current layer still holds exactly are kept; with no
			// single selected ship, the whole selection is dropped.
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship != null)
			{
				_selectedDecals.RemoveWhere(d => ship.GetDecalsLayer(_getLayer()).HasExactDecal(d) == false);
			}
			else
			{
				// If this happens it is probably because our mode cancels selection on some other
				// change, like rotating the ship. For that we would need to cancel selection
				// whenever the ship rotates.
				_selectedDecals.Clear();
			}
		}

		/// <summary>
		/// Replaces the whole clipboard and records the source ship's rules, which
		/// GetContextButtons compares to decide whether paste is allowed.
		/// </summary>
		private void CopySelectedDecals()
		{
			s_copiedDecals.Clear();
			s_copiedDecals.AddRange(_selectedDecals);
			s_copiedShipRules = Sim.PlayerInput.GetSingleSelectedShip(true).Rules;
		}

		private void DeleteSelectedDecals()
		{
			// All removals are gathered into one update and applied together by ApplyUpdate.
			using (var update = PaintUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip(true)))
			{
				foreach (Decal decal in _selectedDecals)
				{
					DecalLayer layer = _getLayer();
					update.TryRemoveDecal(layer, decal, true, false);

					// Mirrored counterparts that are also selected are skipped here, because their
					// own pass through the loop removes them.
					foreach (Decal mirroredDecal in GetMirroredDecals(update.Ship, decal))
					{
						if (!_selectedDecals.Contains(mirroredDecal))
						{
							update.TryRemoveDecal(layer, mirroredDecal, true, false);
						}
					}
				}
				
				ApplyUpdate(update);
				
				// I guess this is a bit odd if Obliterate mode leaves the decals we want to
				// remove, but they stay. Maybe we should sort of act as if the mode already
				// deleted the decals? Not sure if that also has some other tricky complications.
				_selectedDecals.Clear();
			}
		}

		private void OnCancelClicked(object sender, EventArgs e)
		{
			GrabbedState = null;
			_frSelectionRect = null;
		}

		/// <summary>
		/// The pending rectangle is cleared, but the selection is left in place after copying.
		/// </summary>
		private void OnCopyClicked(object sender, EventArgs e)
		{
			CullSelectedDecals();
			CopySelectedDecals();
			_frSelectionRect = null;
		}

		/// <summary>
		/// Copying runs before deleting so the clipboard holds the decals, and switching to paste
		/// mode afterwards puts the cut decals straight under the mouse.
		/// </summary>
		private void OnCutClicked(object sender, EventArgs e)
		{
			CullSelectedDecals();
			CopySelectedDecals();
			DeleteSelectedDecals();
			SwitchToPasteMode();
		}

		private void OnDeleteClicked(object sender, EventArgs e)
		{
			CullSelectedDecals();
			DeleteSelectedDecals();
			_frSelectionRect = null;
		}

		private void OnPasteClicked(object sender, EventArgs e)
		{
			SwitchToPasteMode();
		}

		/// <summary>
		/// Holding append keeps the paste state active after each placement, so the same clipboard
		/// can be placed repeatedly.
		/// </summary>
		private void OnGrabStateExecuted(object sender, EventArgs e)
		{
			if (!Inputs.Game.AppendSelection.IsDown)
			{
				GrabbedState = null;
			}
		}

		/// <summary>
		/// Needs at least one selected decal; with an empty selection bounds stays null and reading
		/// its Value throws InvalidOperationException.
		/// </summary>
		private IntRect GetBounds(Ship ship)
		{
			IntRect? bounds = null;

			foreach (Decal decal in _selectedDecals)
			{
				IntRect decalRect = decal.GetRect(ship.Rules);

				if (bounds == null)
				{
					bounds = decalRect;
				}
				else
				{
					// For example, rects spanning tiles 0 to 2 and 4 to 5 on one axis combine into
					// one bound from 0 to 5.
					bounds = IntRect.BoundRects(bounds.Value, decalRect);
				}
			}

			return bounds.Value;
		}

		/// <summary>
		/// Always reports the tile as in bounds, so the fill is limited only by tiles that lack a
		/// decal.
		/// </summary>
		bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
		{
			inBounds = true;
			return !ship.GetDecalsLayer(_getLayer()).HasDecalAt(tile);
		}

		object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
		{
			// Returns null for a tile with no decal, so empty tiles never match a decal's type.
			return ship.GetDecalsLayer(_getLayer())[tile]?.ID;
		}
	}
}
