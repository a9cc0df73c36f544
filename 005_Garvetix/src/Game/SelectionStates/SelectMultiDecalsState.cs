/*
 * Lets the player box-select decals on the current layer of the single selected ship, then copy,
 * cut, delete or paste them through context buttons. The player drags a rectangle in frame
 * coordinates, which is converted to world space to find the decals it intersects. Copied decals
 * and the rules of their source ship sit in static fields, so all instances of this state share
 * one clipboard. Pasting hands control to an AddMultiDecalsState held as GrabbedState; while it is
 * set, Input, DrawUnderlay, DrawOverlay and GetContextButtons forward to it.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Decals;
using Halfling;
using static Halfling.App;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Graphics.Text;
using Halfling.Input;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Localization;
using Halfling.Pooling;
using Halfling.Collections;

namespace Garvetix.Game.SelectionStates {

	internal class SelectMultiDecalsState : BaseDecalState {

		/// <summary>
		/// Clipboard shared by all instances. CopySelectedDecals replaces its contents, and
		/// SwitchToPasteMode passes this list to the paste state.
		/// </summary>
		private static readonly List<Decal> s_copiedDecals = new List<Decal>();
		
		/// <summary>
		/// Rules of the ship the clipboard came from. Paste is enabled only when the selected
		/// ship's Rules is this same reference.
		/// </summary>
		private static ShipRules s_copiedShipRules;

		/// <summary>
		/// Being a set, it ignores duplicates added by AddRange or SelectAll. It can hold decals
		/// that have left the layer, so CullSelectedDecals prunes it before it is drawn, edited or
		/// copied.
		/// </summary>
		private readonly HashSet<Decal> _selectedDecals = new HashSet<Decal>();
		private readonly Func<bool> _clearOnEscape;
		private readonly Func<Ship, Color> _getDecalColor;

		/// <summary>
		/// Drag rectangle in the camera's frame space, or null when no drag is possible. Its
		/// Location is the press point, and Right/Bottom follow the mouse.
		/// </summary>
		private RotRect? _frSelectionRect = null;
		/// <summary>
		/// Goes false while a grabbed state takes input. It returns to true only once the selection
		/// input is no longer held, so the click that places a paste cannot also start a box
		/// selection.
		/// </summary>
		private bool _canSelect = true;
		
		private readonly ImageButton _cancelBtn;
		private readonly ImageButton _copyBtn;
		private readonly ImageButton _cutBtn;
		private readonly ImageButton _deleteBtn;
		private readonly ImageButton _pasteBtn;

		private BaseDecalState _grabbedState;

		public override bool ClearOnEscape => _clearOnEscape();

		public BaseDecalState GrabbedState {
			get {
				return _grabbedState;
			}
			// The old state is deselected and unsubscribed before the swap, so it no longer
			// triggers OnGrabStateExecuted. Assigning the current value does nothing, so
			// OnSelected is not called twice.
			private set {
				if (value != _grabbedState) {
					if (_grabbedState != null) {
						_grabbedState.OnDeselected();
						_grabbedState.Executed -= OnGrabStateExecuted;
					}
					_grabbedState = value;
					if (_grabbedState != null) {
						_grabbedState.OnSelected();
						_grabbedState.Executed += OnGrabStateExecuted;
					}
				}
			}
		}

		/// <summary>
		/// Both delegates are required and null throws. The buttons are built once here and reused
		/// each time GetContextButtons runs.
		/// </summary>
		public SelectMultiDecalsState(GameRoot game, Func<DecalLayer> getLayer, Func<bool> clearOnEscape, Func<Ship, Color> getDecalColor) : base(game, getLayer) {
			if (clearOnEscape == null) {
				throw new ArgumentNullException("clearOnEscape");
			}
			if (getDecalColor == null) {
				throw new ArgumentNullException("getDecalColor");
			}
			_clearOnEscape = clearOnEscape;
			_getDecalColor = getDecalColor;
			
			_cancelBtn = new ImageButton(Rules.CancelPasteDecalsSprite, WidgetRules.Instance.HudImageButton) {
				Size = new Vector2D(50, 50),
				ToolTips = {
					TextProvider = Strings.KeyString("PaintBox/CancelPasteTip")
				}
			};
			_cancelBtn.Clicked += OnCancelClicked;

			_copyBtn = new ImageButton(Rules.CopyDecalsSprite, WidgetRules.Instance.HudImageButton) {
				Size = new Vector2D(50, 50),
				ToolTips = {
					TextProvider = Strings.KeyString("PaintBox/CopyTip"),
					InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected")
				},
				Hotkey = Inputs.Design.CopySelected
			};
			_copyBtn.Clicked += OnCopyClicked;

			_cutBtn = new ImageButton(Rules.CutDecalsSprite, WidgetRules.Instance.HudImageButton) {
				Size = new Vector2D(50, 50),
				ToolTips = {
					TextProvider = Strings.KeyString("PaintBox/CutTip"),
					InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected")
				},
				Hotkey = Inputs.Design.CutSelected
			};
			_cutBtn.Clicked += OnCutClicked;

			_deleteBtn = new ImageButton(Rules.DeleteDecalsSprite, WidgetRules.Instance.HudImageButton) {
				Size = new Vector2D(50, 50),
				ToolTips = {
					TextProvider = Strings.KeyString("PaintBox/DeleteTip"),
					InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsSelected")
				},
				Hotkey = Inputs.Design.Delete
			};
			_deleteBtn.Clicked += OnDeleteClicked;

			_pasteBtn = new ImageButton(Rules.PasteDecalsSprite, WidgetRules.Instance.HudImageButton) {
				Size = new Vector2D(50, 50),
				ToolTips = {
					TextProvider = Strings.KeyString("PaintBox/PasteTip"),
					InputDisabledTextProvider = Strings.KeyString("PaintBox/NoDecalsCopied")
				}
			};
			_pasteBtn.Clicked += OnPasteClicked;
		}

		/// <summary>
		/// Leaving the tool drops paste mode and the selection, but the static clipboard survives.
		/// </summary>
		public override void OnDeselected() {
			GrabbedState = null;
			_selectedDecals.Clear();
		}

		/// <summary>
		/// Returns true only when it cancelled paste mode. The selection is untouched, so a caller
		/// can treat false as "nothing to reset here".
		/// </summary>
		public override bool TryReset() {
			if (GrabbedState != null) {
				GrabbedState = null;
				_frSelectionRect = null;
				return true;
			}
			return false;
		}

		public override void GetContextButtons(List<Widget> btns) {
			base.GetContextButtons(btns);
			if (GrabbedState != null) {
				btns.Add(_cancelBtn);
				GrabbedState.GetContextButtons(btns);
			} else {
				// Culling comes before the enable flags, so they count only decals still on the
				// layer.
				Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
				CullSelectedDecals();
				btns.Add(_copyBtn);
				btns.Add(_cutBtn);
				btns.Add(_deleteBtn);
				btns.Add(_pasteBtn);
				_copyBtn.SelfInputActive = (_selectedDecals.Count > 0);
				_cutBtn.SelfInputActive = (_selectedDecals.Count > 0);
				_deleteBtn.SelfInputActive = (_selectedDecals.Count > 0);
				// Paste needs a selected ship and decals copied from a ship with the same rules
				// object.
				_pasteBtn.SelfInputActive = (ship != null && ship.Rules == s_copiedShipRules && s_copiedDecals.Count > 0);
				// A disabled button shows the disabled-icon shader, and an enabled one clears it.
				_copyBtn.ImageSprite.Shader = _copyBtn.SelfInputActive ? null : Game.Rules.GameGui.DisabledIconShader;
				_cutBtn.ImageSprite.Shader = _cutBtn.SelfInputActive ? null : Game.Rules.GameGui.DisabledIconShader;
				_deleteBtn.ImageSprite.Shader = _deleteBtn.SelfInputActive ? null : Game.Rules.GameGui.DisabledIconShader;
				_pasteBtn.ImageSprite.Shader = _pasteBtn.SelfInputActive ? null : Game.Rules.GameGui.DisabledIconShader;
			}
		}

		public override void DrawUnderlay() {
			GrabbedState?.DrawUnderlay();
		}

		public override void DrawOverlay() {
			if (GrabbedState != null) {
				GrabbedState.DrawOverlay();
				return;
			}
			CullSelectedDecals();
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship == null) {
				return;
			}
			// Existing outlines are hidden during a plain drag, because releasing it will replace
			// the selection. They still show when append is held or the GUI reacted.
			if (_selectedDecals.Count > 0
					&& (!Inputs.Game.Selection || Inputs.Game.AppendSelection || Game.Gui.Reacted)) {
				using (Graphics.PushTransformMultiply(ship.WorldTransform)) {
					foreach (Decal d in _selectedDecals) {
						Rules.SelectedDecalNineSlice.Draw(d.GetRect(ship.Rules), Direction.Zero, Color.White);
						// An unselected mirrored partner gets its own outline, since
						// DeleteSelectedDecals removes it along with the decal.
						if (TryGetMirroredDecal(ship, d, out Decal mirrored) && !_selectedDecals.Contains(mirrored)) {
							Rules.SelectedMirroredDecalNineSlice.Draw(mirrored.GetRect(ship.Rules), Direction.Zero, Color.White);
						}
					}
				}
			}
			// Tentative outlines show the decals the layer reports as intersecting the current
			// rectangle. These are what a release would select.
			if (_frSelectionRect.HasValue) {
				RotRect wr = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
				using (Graphics.PushTransformMultiply(ship.WorldTransform)) {
					using (TempList<Decal> decals = TempList<Decal>.Alloc()) {
						ship.GetDecalsLayer(_getLayer()).FindIntersectsWithWorldShape(wr, decals);
						foreach (Decal d in decals) {
							Rules.TentativeSelectedDecalNineSlice.Draw(d.GetRect(ship.Rules), Direction.Zero, Color.White);
							if (TryGetMirroredDecal(ship, d, out Decal mirrored) && !decals.Contains(mirrored)) {
								Rules.TentativeSelectedMirroredDecalNineSlice.Draw(mirrored.GetRect(ship.Rules), Direction.Zero, Color.White);
							}
						}
					}
				}
			}
			if (_frSelectionRect.HasValue) {
				// A zero-size rectangle (a press point with no drag yet) draws no fill or outline.
				if (_frSelectionRect.Value.Size != Vector2D.Zero) {
					RotRect wr = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
					Graphics.SetToMaterial(Rules.DecalSelectionFillSprite);
					Quad quad = new Quad(wr, Rules.DecalSelectionFillSprite);
					Graphics.Draw(ref quad);
					Graphics.SetToMaterial(Rules.DecalSelectionOutlineSprite);
					// Each of the four edges is drawn with the matching UV edge of the outline
					// sprite.
					Seg seg = new Seg(wr.Edge1, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.LeftEdge);
					Graphics.Draw(ref seg);
					seg = new Seg(wr.Edge2, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.TopEdge);
					Graphics.Draw(ref seg);
					seg = new Seg(wr.Edge3, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.RightEdge);
					Graphics.Draw(ref seg);
					seg = new Seg(wr.Edge4, Rules.DecalSelectionOutlineSprite.VertexColor, Rules.DecalSelectionOutlineSprite.UVRect.BottomEdge);
					Graphics.Draw(ref seg);
				}
			}
		}

		public override void Input() {
			if (GrabbedState != null) {
				GrabbedState.Input();
				_canSelect = false;
			} else {
				CullSelectedDecals();
				// Selection is re-allowed once the selection input is released after paste mode
				// ends.
				if (!_canSelect) {
					_canSelect = !Inputs.Game.Selection;
				}
				Window.Cursors.CurrentCursor = Rules.SelectDecalsCursor;
				Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
				if (ship == null) {
					return;
				}
				// While the input stays held after its press frame, the rectangle is stretched.
				// The mouse is rotated by the negative rotation around the anchor, so Right/Bottom
				// are in the rectangle's own axes. The return keeps the rectangle from being reset
				// below.
				if (_frSelectionRect.HasValue
					&& Inputs.Game.Selection
					&& !Inputs.Game.Selection.WasPressed) {
					RotRect rot = _frSelectionRect.Value;
					rot.Rotation = Sim.Camera.ViewController.FRRotation;
					Vector2D lmouse = Sim.Camera.ViewController.FRMouseLoc.RotateAround(rot.Location, -rot.Rotation);
					rot.Right = lmouse.X;
					rot.Bottom = lmouse.Y;
					_frSelectionRect = rot;
					return;
				} else if (Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue) {
					using (TempList<Decal> decals = TempList<Decal>.Alloc()) {
						RotRect wr = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());
						ship.GetDecalsLayer(_getLayer()).FindIntersectsWithWorldShape(wr, decals);
						if (Inputs.Game.AppendSelection) {
							// With append, a box that hits exactly one already-selected decal
							// toggles it off. For example, append-clicking a selected decal
							// removes it, while a box over three decals adds all three even if
							// some are selected.
							if (decals.Count == 1 && _selectedDecals.Contains(decals[0])) {
								_selectedDecals.Remove(decals[0]);
							} else {
								_selectedDecals.AddRange(decals);
							}
						} else {
							_selectedDecals.Clear();
							_selectedDecals.AddRange(decals);
						}
					}
				}
				// Outside a drag, the rectangle is re-anchored each frame as a zero-size box at
				// the mouse. On the press frame this fixes the drag's start point, and later
				// frames stretch it. It is cleared when the GUI reacted or selection is blocked.
				if (!Game.Gui.Reacted && _canSelect) {
					_frSelectionRect = new RotRect(Sim.Camera.ViewController.FRMouseLoc, Vector2D.Zero, Sim.Camera.ViewController.FRRotation);
				} else {
					_frSelectionRect = null;
				}
			}
		}

		/// <summary>
		/// Adds to the current selection without clearing it first.
		/// </summary>
		public void SelectAll() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship != null) {
				foreach (Decal d in ship.GetDecalsLayer(_getLayer())) {
					_selectedDecals.Add(d);
				}
			}
		}

		/// <summary>
		/// Returns false with an empty clipboard. Otherwise it enters paste mode, dropping the
		/// selection and any drag.
		/// </summary>
		public bool SwitchToPasteMode() {
			if (s_copiedDecals.Count > 0) {
				GrabbedState = new AddMultiDecalsState(Game, s_copiedShipRules, _getLayer, s_copiedDecals, _getDecalColor);
				_selectedDecals.Clear();
				_frSelectionRect = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps only decals the layer still holds exactly. With no single selected ship, the whole
		/// selection is dropped.
		/// </summary>
		private void CullSelectedDecals() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (ship != null) {
				_selectedDecals.RemoveWhere((d) => {
					return !ship.GetDecalsLayer(_getLayer()).HasExactDecal(d);
				});
			} else {
				_selectedDecals.Clear();
			}
		}
		
		private void CopySelectedDecals() {
			s_copiedDecals.Clear();
			s_copiedDecals.AddRange(_selectedDecals);
			// The source ship's rules are stored with the clipboard for the paste check.
			s_copiedShipRules = Sim.PlayerInput.GetSingleSelectedShip(true).Rules;
		}

		/// <summary>
		/// All removals are batched into one update, applied once, and then the selection is
		/// cleared.
		/// </summary>
		private void DeleteSelectedDecals() {
			using (ShipUpdateInfo info = ShipUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip(true))) {
				foreach (Decal d in _selectedDecals) {
					DecalLayer layer = _getLayer();
					// A mirrored partner is removed only if it is not itself selected. If both are
					// selected, each is removed once by its own iteration.
					if (TryGetMirroredDecal(info.Ship, d, out Decal mirrored) && !_selectedDecals.Contains(mirrored)) {
						info.TryRemoveDecal(layer, mirrored, true, false);
					}
					info.TryRemoveDecal(layer, d, true, false);
				}
				ApplyUpdate(info);
				_selectedDecals.Clear();
			}
		}
		
		private void OnCancelClicked(object sender, EventArgs e) {
			GrabbedState = null;
			_frSelectionRect = null;
		}
		
		private void OnCopyClicked(object sender, EventArgs e) {
			CullSelectedDecals();
			CopySelectedDecals();
			_frSelectionRect = null;
		}
		
		/// <summary>
		/// Order matters: copy before delete, because delete clears the selection. Then enter paste
		/// mode so the cut decals can be placed again.
		/// </summary>
		private void OnCutClicked(object sender, EventArgs e) {
			CullSelectedDecals();
			CopySelectedDecals();
			DeleteSelectedDecals();
			SwitchToPasteMode();
		}

		private void OnDeleteClicked(object sender, EventArgs e) {
			CullSelectedDecals();
			DeleteSelectedDecals();
			_frSelectionRect = null;
		}

		private void OnPasteClicked(object sender, EventArgs e) {
			SwitchToPasteMode();
		}

		/// <summary>
		/// After the grabbed state executes, paste mode ends unless append is held, which allows
		/// repeated pastes.
		/// </summary>
		private void OnGrabStateExecuted(object sender, EventArgs e) {
			if (!Inputs.Game.AppendSelection) {
				GrabbedState = null;
			}
		}
	}
}
