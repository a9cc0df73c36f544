/*
 * Runs the build-mode tool that picks blueprint parts on the single ship selected for building,
 * shows their total value, and copies, cuts, deletes, pastes or retoggles them. Input and overlay
 * drawing share a frame-space selection box: it is anchored at the mouse whenever it is not being
 * dragged, grows while the selection input is held, and is turned into selected parts on release.
 * While a grabbed state is set, such as the paste state, it receives input, drawing, bounds and
 * context buttons in place of this state. Copied parts and doors live in static fields, so the
 * clipboard outlives any one instance, and paste is offered only on a ship with the same rules.
 */
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garvetix.Game.SelectionStates
{
	internal class SelectPartsState : BaseBuildState, TileBrush.IBrushable
	{
		/// <summary>
		/// Clipboard shared by every instance: each part's info is paired with metadata captured at
		/// copy time. CopyParts clears and refills it together with the door list and ship rules
		/// below.
		/// </summary>
		private static readonly List<(PartInfo partInfo, PartMetadata partMetadata)> s_copiedParts = new();
		private static readonly List<DoorInfo> s_copiedDoors = new();
		/// <summary>
		/// Rules of the ship the clipboard came from; the paste button is enabled only when the
		/// build ship's rules are this same object.
		/// </summary>
		private static ShipRules? s_copiedShipRules = null;

		/// <summary>
		/// Called each time ClearOnEscape is read, so the owner decides at that moment.
		/// </summary>
		private readonly Func<bool> _clearOnEscape;
		/// <summary>
		/// Parts picked on the build ship. CullSelectedParts drops parts of any other ship before
		/// most reads, and empties the set when no build ship is selected.
		/// </summary>
		private readonly HashSet<BlueprintPart> _selectedParts = new();
		/// <summary>
		/// Cleared while a grabbed state takes input and set again only once the selection input is
		/// up, so the press that ended a grab does not also start a selection box.
		/// </summary>
		private bool _canSelect = true;
		/// <summary>
		/// Null when no box is active; a size under 0.01 is treated as a click at its location
		/// rather than a dragged area.
		/// </summary>
		private RotRect? _frSelectionRect = null; // Frame space.

		private readonly ImageButton _cancelBtn;
		private readonly ImageButton _copyBtn;
		private readonly ImageButton _cutBtn;
		private readonly ImageButton _deleteBtn;
		private readonly ImageButton _pasteBtn;
		private readonly List<BasePartBuildToggleButton> _toggleButtons = new();
		/// <summary>
		/// Set while UpdateToggleButtons writes the buttons' state, so OnToggleBtnModeChanged
		/// ignores mode changes during that refresh and sends no inputs.
		/// </summary>
		private bool _updatingToggleButtons = false;
		/// <summary>
		/// Flood-fills tiles for contiguous selection, with this state as the brushable that
		/// decides which tiles the fill may enter.
		/// </summary>
		private readonly FillTileBrush _fillBrush = new();

		/// <summary>
		/// Part the cached crew paths were computed for; they are recomputed only when the hovered
		/// part differs from this one.
		/// </summary>
		private BlueprintPart? _lastHoverPart = null;
		/// <summary>
		/// Crew paths and cursor text cached for the hovered part and reused on every frame until
		/// the hover changes.
		/// </summary>
		private readonly List<(List<IntVector2> tile, CappedLine line)> _crewPaths = new();
		private readonly StringBuilder _extraCursorText = new();

		/// <summary>
		/// Assign through GrabbedState so the OnSelected/OnDeselected calls and the Executed
		/// subscription stay paired.
		/// </summary>
		private BaseBuildState? _grabbedState;

		public SelectPartsState(GameRoot game, Gui.GameGui gameGui, IBuildModeProvider buildModeProvider, Func<bool> clearOnEscape)
			: base(game, buildModeProvider)
		{
			if (clearOnEscape is null)
				throw new ArgumentNullException(nameof(clearOnEscape));

			_clearOnEscape = clearOnEscape;

			_cancelBtn = new ImageButton(Rules.CancelPastePartsSprite, WidgetRules.Instance.HudImageButton);
			_cancelBtn.Size = new(50f, 50f);
			_cancelBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CancelPasteTip");
			_cancelBtn.Clicked += OnCancelClicked;

			_copyBtn = new ImageButton(Rules.CopyPartsSprite, WidgetRules.Instance.HudImageButton);
			_copyBtn.Size = new(50f, 50f);
			_copyBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CopyTip");
			_copyBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
			_copyBtn.Hotkey = Inputs.Design.CopySelected;
			_copyBtn.Clicked += OnCopyClicked;

			_cutBtn = new ImageButton(Rules.CutPartsSprite, WidgetRules.Instance.HudImageButton);
			_cutBtn.Size = new(50f, 50f);
			_cutBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CutTip");
			_cutBtn.Hotkey = Inputs.Design.CutSelected;
			_cutBtn.Clicked += OnCutClicked;

			_deleteBtn = new ImageButton(Rules.DeletePartsSprite, WidgetRules.Instance.HudImageButton);
			_deleteBtn.Size = new(50f, 50f);
			_deleteBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/DeleteTip");
			_deleteBtn.Hotkey = Inputs.Design.Delete;
			_deleteBtn.Clicked += OnDeleteClicked;

			_pasteBtn = new ImageButton(Rules.PastePartsSprite, WidgetRules.Instance.HudImageButton);
			_pasteBtn.Size = new(50f, 50f);
			_pasteBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/PasteTip");
			_pasteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsCopied");
			_pasteBtn.Clicked += OnPasteClicked;

			// Only toggles marked for the editor get a button; UpdateToggleButtons then shows just
			// those the current selection supports.
			foreach (var partToggleRules in gameGui.Rules.PartToggles)
			{
				if (partToggleRules.ShowInEditor)
				{
					BasePartBuildToggleButton toggleButton = BasePartBuildToggleButton.Create(gameGui, partToggleRules);
					toggleButton.ModeChanged += OnToggleBtnModeChanged;
					_toggleButtons.Add(toggleButton);
				}
			}
		}

		public override bool ClearOnEscape => _clearOnEscape();

		public BaseBuildState? GrabbedState
		{
			get => _grabbedState;
			private set
			{
				// Assigning the current value is a no-op, so the state is not reselected and
				// Executed is not subscribed twice.
				if (_grabbedState != value)
				{
					if (!(_grabbedState is null))
					{
						_grabbedState.OnDeselected();
						_grabbedState.Executed -= OnGrabStateExecuted;
					}

					_grabbedState = value;

					if (!(_grabbedState is null))
					{
						_grabbedState.OnSelected();
						_grabbedState.Executed += OnGrabStateExecuted;
					}
				}
			}
		}

		public override string? HudInfo
		{
			get
			{
				// Culled first so the value counts only parts still on the build ship.
				CullSelectedParts();

				if (_selectedParts.Count > 0)
				{
					string? value = $"{GetValueForParts(_selectedParts).ToMoneyString()}";
					return Strings.FormatText("BuildBox/SelectedValueFmt", value);
				}

				return null;
			}
		}

		public bool HasSelectedParts => _selectedParts.Count > 0;

		public override void OnDeselected()
		{
			GrabbedState = null;
			_selectedParts.Clear();
			_lastHoverPart = null;
			_frSelectionRect = null;
		}

		/// <summary>
		/// Returns true only when it cancelled a grab, so a reset first leaves paste mode and keeps
		/// the selection; a second reset returns false to the caller.
		/// </summary>
		public override bool TryReset()
		{
			if (!(GrabbedState is null))
			{
				GrabbedState = null;
				_frSelectionRect = null;
				return true;
			}
			else
			{
				return false;
			}
		}

		public override void NoInput()
		{
			HandleHotkeys();
		}

		public override void GetContextButtons(List<Widget> btns)
		{
			base.GetContextButtons(btns);

			// While grabbed, only cancel and the grabbed state's own buttons are offered, and the
			// selection buttons are not refreshed.
			if (!(GrabbedState is null))
			{
				btns.Add(_cancelBtn);
				GrabbedState.GetContextButtons(btns);
				return;
			}

			Ship? mainShip = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);
			// Culling and the toggle refresh must come before the toggle buttons' SelfActive and
			// the selection count are read below.
			CullSelectedParts();
			UpdateToggleButtons();

			btns.AddRange(_toggleButtons.Where(tb => tb.SelfActive));

			btns.Add(_copyBtn);
			btns.Add(_cutBtn);
			btns.Add(_deleteBtn);

			if (_selectedParts.Count > 0)
			{
				_copyBtn.SelfInputActive = true;

				// One dry run of the removal, mirror partners included, decides both delete and
				// cut, since cut deletes too.
				bool canDelete = CanDeleteSelectedParts();

				_deleteBtn.SelfInputActive = canDelete;
				_cutBtn.SelfInputActive = canDelete;

				if (!canDelete)
				{
					_deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRemoveSelected");
					_cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/CantRemoveSelected");
				}
			}
			else
			{
				_copyBtn.SelfInputActive = false;
				_deleteBtn.SelfInputActive = false;
				_cutBtn.SelfInputActive = false;
				_deleteBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
				_cutBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("BuildBox/NoPartsSelected");
			}

			btns.Add(_pasteBtn);
			// Paste stays disabled while no single build ship is selected.
			_pasteBtn.SelfInputActive =
				mainShip is not null
				&& mainShip.Rules == s_copiedShipRules
				&& (s_copiedParts.Count > 0 || s_copiedDoors.Count > 0);

			// Disabled buttons get the disabled-icon shader; active ones have it cleared.
			_copyBtn.ImageSprite.Shader = _copyBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			_cutBtn.ImageSprite.Shader = _cutBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			_deleteBtn.ImageSprite.Shader = _deleteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			_pasteBtn.ImageSprite.Shader = _pasteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
		}

		/// <summary>
		/// Adds every part of the build ship to the existing selection and ends any grab; with no
		/// build ship it only ends the grab.
		/// </summary>
		public void SelectAll()
		{
			Ship? ship = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);

			if (!(ship is null))
			{
				foreach (BlueprintPart part in ship.BlueprintParts)
				{
					_selectedParts.Add(part);
				}
			}

			GrabbedState = null;
		}

		/// <summary>
		/// Replaces the whole clipboard and throws on the first part whose rules do not belong to
		/// shipRules. Each part's metadata gets the set's Contains as its predicate, and a door
		/// shared by several parts is stored once.
		/// </summary>
		public void CopyParts(HashSet<BlueprintPart> parts, ShipRules shipRules)
		{
			if (parts is null)
				throw new ArgumentNullException(nameof(parts));

			if (shipRules is null)
				throw new ArgumentNullException(nameof(shipRules));

			s_copiedParts.Clear();
			s_copiedDoors.Clear();

			foreach (var part in parts)
			{
				if (part.Rules.ShipRules != shipRules)
					throw new InvalidOperationException("Copying part with nonmatching ship rules.");

				s_copiedParts.Add((part, new PartMetadata(part.Ship, part, parts.Contains)));

				foreach (var d in part.GetBlueprintDoors())
				{
					if (!s_copiedDoors.Contains(d))
					{
						s_copiedDoors.Add(d);
					}
				}
			}

			s_copiedShipRules = shipRules;
		}

		/// <summary>
		/// Rebuilds the selected parts on a temporary ship with the same rules, at the same
		/// locations and rotations, then opens the save dialog for it. Doors are added only where
		/// the new ship accepts them, physical parts are matched only when the blueprint is valid,
		/// and the ship is disposed when the using block ends.
		/// </summary>
		public void SaveSelectedParts()
		{
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);

			using (Ship newShip = new(ship.Rules, "", 0, null))
			{
				foreach (var part in _selectedParts)
				{
					newShip.BlueprintParts.CreateBlueprintPart(part.Rules, part.Location, part.Rotation);

					foreach (var d in part.GetBlueprintDoors())
					{
						if (newShip.BlueprintDoors.CanAddDoorAt(d.Location, false))
						{
							newShip.BlueprintDoors.CreateBlueprintDoor(d.Rules, d.Location, false);
						}
					}
				}

				if (newShip.UpdateBlueprintValidity())
					newShip.MatchPhysicalToBlueprints(true);

				newShip.ShowSaveDialog(true);
			}
		}

		/// <summary>
		/// Starts a paste grab from the clipboard and clears the selection and box; returns false
		/// and changes nothing when the clipboard holds neither parts nor doors.
		/// </summary>
		public bool SwitchToPasteMode(Vector2 mouseLocOffset = default)
		{
			if (s_copiedParts.Count > 0 || s_copiedDoors.Count > 0)
			{
				GrabbedState = new PastePartsState(Game, _buildModeProvider, s_copiedShipRules, s_copiedParts, s_copiedDoors, mouseLocOffset);

				_selectedParts.Clear();
				_frSelectionRect = null;

				return true;
			}

			return false;
		}

		public override void ExtendShipBounds(ref IntRect bounds)
		{
			GrabbedState?.ExtendShipBounds(ref bounds);
		}

		protected override void DrawUnderlayImpl()
		{
			GrabbedState?.DrawUnderlay();
		}

		protected override void DrawOverlayImpl()
		{
			// A grab replaces this state's overlay; clearing the hover marker makes crew paths
			// recompute once the grab ends.
			if (!(GrabbedState is null))
			{
				_lastHoverPart = null;
				GrabbedState.DrawOverlay();
				return;
			}

			CullSelectedParts();

			Ship? mainShip = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);

			if (mainShip is null)
			{
				_lastHoverPart = null;
				return;
			}

			// The committed selection is hidden only while a fresh, non-appending press is in
			// progress, since its release will replace it; if the GUI reacted the press is not a
			// selection, so the outlines stay.
			if (_selectedParts.Count > 0
				&& (!Inputs.Game.Selection || Inputs.Game.AppendSelection || Game.Gui.Reacted))
			{
				using (var mainShipTransform = App.Graphics.PushTransformMultiply(mainShip.WorldTransform))
				{
					foreach (var selectedPart in _selectedParts)
					{
						Rules.SelectedPartNineSlice.Draw(selectedPart.Rect, Direction.Zero, Color.White);

						// Mirror partners that are not selected themselves get their own outline.
						foreach (var mirroredPart in GetMirroredParts(selectedPart))
						{
							if (!_selectedParts.Contains(mirroredPart))
							{
								Rules.SelectedMirroredPartNineSlice.Draw(mirroredPart.Rect, Direction.Zero, Color.White);
							}
						}
					}
				}
			}

			int? displayCost = null;

			// The box exists on every frame the mouse is free, so at zero size it acts as a hover
			// probe: parts under the cursor are outlined as tentative and their cost is shown.
			if (_frSelectionRect != null)
			{
				using (var mainShipTransform = App.Graphics.PushTransformMultiply(mainShip.WorldTransform))
				{
					using (var tentativeParts = TempHashSet<BlueprintPart>.Alloc())
					{
						GetPartsToSelect(mainShip, tentativeParts);

						BlueprintPart? hoverPart = null;

						foreach (var p in tentativeParts)
						{
							// A size under 0.01 means the box is a click point, so the part found
							// there counts as hovered and gets buff info.
							if (_frSelectionRect.Value.Size.Length < 0.01f)
							{
								DrawBuffInfoForPart(p);
								hoverPart = p;
							}

							Rules.TentativeSelectedPartNineSlice.Draw(p.Rect, Direction.Zero, Color.White);

							foreach (var mirroredPart in GetMirroredParts(p))
							{
								if (!tentativeParts.Contains(mirroredPart))
								{
									if (_frSelectionRect.Value.Size.Length < 0.01f)
										DrawBuffInfoForPart(mirroredPart);

									Rules.TentativeSelectedMirroredPartNineSlice.Draw(mirroredPart.Rect, Direction.Zero, Color.White);
								}
							}
						}

						if (tentativeParts.Count > 0)
						{
							displayCost = GetValueForParts(tentativeParts);
						}

						if (!(hoverPart is null))
						{
							// Crew path info is recomputed only when the hovered part changes;
							// later frames redraw the cached paths. The toggle-mode lookup reads
							// the build ship's current toggle state.
							if (hoverPart != _lastHoverPart)
							{
								_crewPaths.Clear();
								_extraCursorText.Clear();
								GetCrewPathInfo(mainShip, (PartInfo)hoverPart, _crewPaths, _extraCursorText, (part, id) => GetToggleMode(mainShip, part, id));
							}

							DrawCrewPaths(_crewPaths);

							_lastHoverPart = hoverPart;
						}
						else
						{
							_crewPaths.Clear();
							_extraCursorText.Clear();

							_lastHoverPart = null;
						}
					}
				}
			}

			// Only a real drag, size 0.01 or more, draws the box: the frame rect is regularized,
			// mapped to world space, filled, then outlined edge by edge with the matching UV edge
			// of the outline sprite.
			if (_frSelectionRect is { Size.Length: >= 0.01f })
			{
				ViewController viewController = Sim.Camera.ViewController;
				RotRect r = viewController.TransformFrameShapeToWorld(_frSelectionRect.Value.Regularize());

				App.Graphics.SetToMaterial(Rules.PartSelectionFillSprite);
				App.Graphics.Draw(new Quad(r, Rules.PartSelectionFillSprite));

				App.Graphics.SetToMaterial(Rules.PartSelectionOutlineSprite);
				App.Graphics.Draw(new Seg(r.Edge1, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.LeftEdge));
				App.Graphics.Draw(new Seg(r.Edge2, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.TopEdge));
				App.Graphics.Draw(new Seg(r.Edge3, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.RightEdge));
				App.Graphics.Draw(new Seg(r.Edge4, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.BottomEdge));
			}

			// Shows the tentative cost under the cursor, plus any crew path text gathered for the
			// hovered part.
			if (displayCost.HasValue)
			{
				string? extraText = _extraCursorText.Length > 0 ? _extraCursorText.ToString() : null;
				DrawCostTextUnderCursor(displayCost.Value, false, extraText);
			}
		}

		/// <summary>
		/// Hands the input to the grabbed state while there is one. Otherwise a held selection
		/// drags the box's far corner with the mouse, its release selects the parts under the box
		/// (an append-click on one selected part deselects it), and each frame without a drag starts
		/// a zero-size box at the mouse unless the GUI took the input or a grab just ended.
		/// </summary>
		protected override void InputImpl()
		{
			if (!(GrabbedState is null))
			{
				GrabbedState.Input();
				_canSelect = false;
				return;
			}

			CullSelectedParts();
			// Selecting stays blocked after a grab until the selection input is up again.
			if (!_canSelect)
				_canSelect = !Inputs.Game.Selection;

			Ship? ship = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);
			if (ship is null)
				return;

			ViewController viewController = Sim.Camera.ViewController;
			// Press frames are excluded, so the press frame anchors a new box below and dragging
			// begins on the next frame. The box takes the current view rotation, and the far
			// corner is the mouse rotated into the box's own axes around its anchor; e.g. at
			// rotation 0, anchor (10,10) and mouse (14,12), Right becomes 14 and Bottom 12.
			if (_frSelectionRect.HasValue && Inputs.Game.Selection && !Inputs.Game.Selection.WasPressed)
			{
				RotRect rr = _frSelectionRect.Value;
				rr.Rotation = viewController.FRRotation;
				Vector2 rightBottom = viewController.FRMouseLoc.RotateAround(rr.Location, -rr.Rotation);
				rr.Right = rightBottom.X;
				rr.Bottom = rightBottom.Y;
				_frSelectionRect = rr;
				return;
			}
			else if (Inputs.Game.Selection.WasReleased && _frSelectionRect.HasValue)
			{
				using (var parts = TempHashSet<BlueprintPart>.Alloc())
				{
					GetPartsToSelect(ship, parts);
					// An append-click on one already-selected part removes it; when
					// GetPartsToSelect widened that click to same-typed parts the count exceeds
					// one, so they are added instead.
					if (Inputs.Game.AppendSelection && parts.Count == 1 && _selectedParts.Contains(parts.GetAnyItem()))
						_selectedParts.Remove(parts.GetAnyItem());
					else
					{
						// Without append, the release replaces the selection.
						if (!Inputs.Game.AppendSelection)
							_selectedParts.Clear();
						_selectedParts.AddRange(parts);
					}
				}
			}

			// The next box is anchored at the mouse with zero size; it stays null while the GUI
			// took the input or selecting is blocked, which also stops hover outlines.
			_frSelectionRect = !Game.Gui.Reacted && _canSelect
				? new RotRect(viewController.FRMouseLoc, Vector2.Zero, viewController.FRRotation)
				: null;
			HandleHotkeys();
		}

		/// <summary>
		/// Runs from both InputImpl and NoInput. The door-delete hotkey queues removal of every
		/// door on the selected parts and on their unselected mirror partners into one update,
		/// applied at the selection's center.
		/// </summary>
		private void HandleHotkeys()
		{
			Ship? ship = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);

			if (ship is null)
				return;

			if (Inputs.Design.DeleteDoors.WasPressed)
			{
				using (ShipUpdateInfo update = ShipUpdateInfo.Alloc(ship))
				{
					foreach (var part in _selectedParts)
					{
						foreach (var door in part.GetBlueprintDoors())
						{
							update.RemoveBlueprintDoor(door, !IsEditingBlueprints);
						}

						foreach (var mirroredPart in GetMirroredParts(part))
						{
							if (!_selectedParts.Contains(mirroredPart))
							{
								foreach (var door in mirroredPart.GetBlueprintDoors())
								{
									update.RemoveBlueprintDoor(door, !IsEditingBlueprints);
								}
							}
						}
					}

					TryApplyUpdate(update, GetSelectedPartsCenter(), null);
				}
			}
		}

		/// <summary>
		/// For each button, gathers the current mode of every selected part that has its toggle,
		/// read from ship metadata keyed by part and toggle ID or else the toggle's default, plus
		/// the union of allowed choices. A button is shown only if some selected part has its
		/// toggle; e.g. parts in modes 0 and 1 mark both modes as selected.
		/// </summary>
		private void UpdateToggleButtons()
		{
			_updatingToggleButtons = true;

			foreach (BasePartBuildToggleButton toggleButton in _toggleButtons)
			{
				using (var modes = TempHashSet<int>.Alloc())
				using (var choices = TempHashSet<int>.Alloc())
				{
					foreach (var part in _selectedParts)
					{
						if (part.Rules.UIToggleComponentsByID.TryGetValue(toggleButton.Rules.ToggleID, out PartUIToggleRules? uiToggle))
						{
							PartSaveData partId = new(part);
							if (!part.Ship.Metadata.PartUIToggleStates.TryGetValue((partId, toggleButton.Rules.ToggleID), out int mode))
								mode = uiToggle.Default;

							modes.Add(mode);
							// Parts without their own choice list allow every choice the button
							// defines.
							choices.AddRange(uiToggle.AvailableChoices ?? toggleButton.Rules.Choices.Select(c => c.ModeNum));
						}
					}

					if (modes.Count > 0)
					{
						toggleButton.SelfActive = true;
						toggleButton.SetMultipleSelected(modes);
						toggleButton.SetAvailableChoices(choices);
					}
					else
					{
						toggleButton.SelfActive = false;
					}
				}
			}

			_updatingToggleButtons = false;
		}

		/// <summary>
		/// Applies the new mode to the selected parts, plus unselected mirror partners when
		/// mirroring is on, skipping parts that lack the toggle or disallow the mode. A part with a
		/// physical counterpart gets a build-mode toggle input; one without has only its metadata
		/// set. Both go through the network manager's input queue rather than changing the ship
		/// here.
		/// </summary>
		private void OnToggleBtnModeChanged(object? sender, ValueChangedEventArgs<int> e)
		{
			if (_updatingToggleButtons)
				return;

			var toggleBtn = (BasePartBuildToggleButton)sender;

			using (var parts = TempList<BlueprintPart>.Alloc())
			{
				parts.AddRange(_selectedParts);

				if (Settings.BuildMirrorEnabled)
				{
					foreach (var part in _selectedParts)
					{
						foreach (var mirroredPart in GetMirroredParts(part))
						{
							if (!_selectedParts.Contains(mirroredPart))
							{
								parts.Add(mirroredPart);
							}
						}
					}
				}

				foreach (var part in parts)
				{
					if (part.Rules.UIToggleComponentsByID.TryGetValue(toggleBtn.Rules.ToggleID, out PartUIToggleRules? uiToggle))
					{
						if (uiToggle.AvailableChoices is null || uiToggle.AvailableChoices.Contains(toggleBtn.Mode))
						{
							Part? physicalPart = part.MatchingPhysicalPart;
							if (physicalPart is not null)
							{
								PartUIToggle? partUIToggle = PartUIToggle.GetOnPart(physicalPart, toggleBtn.Rules.ToggleID);

								if (partUIToggle is not null)
								{
									MPSetUITogglesInput input = new(partUIToggle, toggleBtn.Mode);
									input.IsBuildMode = true;
									Game.NetManager!.EnqueueInput(input);
								}
							}
							else
							{
								PartSaveData partId = new(part);
								MPSetUIToggleMetadataInput input = new(part.Ship, partId, toggleBtn.Rules.ToggleID, toggleBtn.Mode);
								Game.NetManager!.EnqueueInput(input);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Fills parts from the current box, which must be non-null. A contiguous-mode click
		/// flood-fills from the clicked tile across occupied tiles and collects the parts on them;
		/// otherwise parts intersecting the box in world space are taken.
		/// </summary>
		private void GetPartsToSelect(Ship ship, HashSet<BlueprintPart> parts)
		{
			RotRect worldRect = Sim.Camera.ViewController.TransformFrameShapeToWorld(_frSelectionRect!.Value.Regularize());

			if (worldRect.Size.Length < 0.01f && Inputs.Design.ContiguousSelectionMode)
			{
				Vector2 mainShipLoc = ship.TransformPointFromWorld(worldRect.Location);
				// Converts the world click point to ship space and then to the tile under it.
				IntVector2 tile = GetPartLoc(mainShipLoc, IntVector2.One);

				using (var tentativeParts = TempList<IntVector2>.Alloc())
				{
					_fillBrush.GetTiles(tile, tile, tentativeParts, ship, this, null);

					for (int i = 0; i < tentativeParts.Count; i++)
					{
						BlueprintPart? p = ship.BlueprintParts[tentativeParts[i], PartRectType.Normal];

						if (p is not null)
						{
							parts.Add(p);
						}
					}
				}
			}
			else
			{
				ship.BlueprintParts.FindIntersectsWithWorldShape(worldRect, parts);

				// An append click on a single already-selected part, on the frame the same-type
				// input is released, widens the pick to every matching part, ignoring rotation
				// when that variant was also released.
				if (worldRect.Size.Length < 0.01f
					&& Inputs.Game.SelectSameTypedParts.WasReleased
					&& Inputs.Game.AppendSelection
					&& parts.Count == 1
					&& _selectedParts.Contains(parts.GetAnyItem()))
				{
					parts.AddRange(ship.BlueprintParts.GetPartsMatchingSelection(parts.First(), Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased, true));
				}
			}
		}

		/// <summary>
		/// Parts of other ships are removed, and everything goes when no single build ship is
		/// selected.
		/// </summary>
		private void CullSelectedParts()
		{
			Ship? mainShip = Sim.PlayerInput.GetSingleSelectedShip(forBuild: true);

			if (mainShip is not null)
				_selectedParts.RemoveWhere(p => p.Ship != mainShip);
			else
				_selectedParts.Clear();
		}

		/// <summary>
		/// Sums each part's cost and each distinct door's cost once; e.g. parts costing 100 and 50
		/// that share a door costing 10 give 160, not 170.
		/// </summary>
		private static int GetValueForParts(IEnumerable<BlueprintPart> parts)
		{
			using (var costedDoors = TempHashSet<BlueprintDoor>.Alloc())
			{
				int value = 0;

				foreach (var part in parts)
				{
					value += part.Rules.Cost;

					foreach (var door in part.GetBlueprintDoors())
					{
						if (costedDoors.Add(door))
							value += door.Rules.Cost;
					}
				}

				return value;
			}
		}

		/// <summary>
		/// Dry run: builds the same removal list as DeleteSelectedParts in a pooled update that is
		/// disposed without being applied.
		/// </summary>
		private bool CanDeleteSelectedParts()
		{
			using (ShipUpdateInfo shipUpdate = ShipUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip(forBuild: true)))
			using (var partsToRemove = TempList<BlueprintPart>.Alloc())
			{
				partsToRemove.AddRange(_selectedParts);

				if (Settings.BuildMirrorEnabled)
				{
					foreach (var part in _selectedParts)
					{
						foreach (var mirroredPart in GetMirroredParts(part))
						{
							if (!_selectedParts.Contains(mirroredPart))
							{
								partsToRemove.Add(mirroredPart);
							}
						}
					}
				}

				return shipUpdate.TryRemoveBlueprintParts(partsToRemove, !IsEditingBlueprints, out InvalidReasons invalidReasons, false, false);
			}
		}

		private void CopySelectedParts()
		{
			CopyParts(_selectedParts, Sim.PlayerInput.GetSingleSelectedShip(forBuild: true).Rules);
		}

		/// <summary>
		/// The selection is cleared only when the update applies; otherwise an error sound plays
		/// and it is kept. If the removal check fails, nothing happens.
		/// </summary>
		private void DeleteSelectedParts()
		{
			using (var shipUpdate = ShipUpdateInfo.Alloc(Sim.PlayerInput.GetSingleSelectedShip(forBuild: true)))
			using (var partsToRemove = TempList<BlueprintPart>.Alloc())
			{
				partsToRemove.AddRange(_selectedParts);

				if (Settings.BuildMirrorEnabled)
				{
					foreach (var part in _selectedParts)
					{
						foreach (var mirroredPart in GetMirroredParts(part))
						{
							if (!_selectedParts.Contains(mirroredPart))
							{
								partsToRemove.Add(mirroredPart);
							}
						}
					}
				}

				if (shipUpdate.TryRemoveBlueprintParts(partsToRemove, !IsEditingBlueprints, out InvalidReasons invalidReasons, false, false))
				{
					if (TryApplyUpdate(shipUpdate, GetSelectedPartsCenter(), null))
					{
						_selectedParts.Clear();
					}
					else
					{
						PlayErrorSound();
					}
				}
			}
		}

		private void OnCancelClicked(object? sender, EventArgs e)
		{
			GrabbedState = null;
			_frSelectionRect = null;
		}

		private void OnCopyClicked(object? sender, EventArgs e)
		{
			CullSelectedParts();

			CopySelectedParts();
			_frSelectionRect = null;
		}

		/// <summary>
		/// Copying must come before deleting so the clipboard captures the parts while they still
		/// exist; the paste grab then starts from that clipboard.
		/// </summary>
		private void OnCutClicked(object? sender, EventArgs e)
		{
			CullSelectedParts();

			if (_selectedParts.Count > 0 && CanDeleteSelectedParts())
			{
				CopySelectedParts();
				DeleteSelectedParts();

				SwitchToPasteMode();
			}
		}

		private void OnDeleteClicked(object? sender, EventArgs e)
		{
			CullSelectedParts();

			if (_selectedParts.Count > 0 && CanDeleteSelectedParts())
			{
				DeleteSelectedParts();
				_frSelectionRect = null;
			}
		}

		private void OnPasteClicked(object? sender, EventArgs e)
		{
			SwitchToPasteMode();
		}

		/// <summary>
		/// Merges the selected parts' rects in ship space and maps the center to world; with no
		/// selection it yields the ship origin's world position.
		/// </summary>
		private Vector2 GetSelectedPartsCenter()
		{
			Rect? bounds = null;

			foreach (var part in _selectedParts)
			{
				if (!bounds.HasValue)
				{
					bounds = (Rect)part.Rect;
				}
				else
				{
					Rect t = part.Rect;
					bounds = Rect.BoundRects(bounds.Value, t);
				}
			}

			return Sim.PlayerInput.GetSingleSelectedShip(forBuild: true).TransformPointToWorld(bounds?.Center ?? Vector2.Zero);
		}

		/// <summary>
		/// Holding append keeps the grab after it executes, so the same clipboard can be pasted
		/// again.
		/// </summary>
		private void OnGrabStateExecuted(object? sender, EventArgs e)
		{
			if (!Inputs.Game.AppendSelection)
				GrabbedState = null;
		}

		private IntRect GetBounds()
		{
			IntRect? b = null;

			foreach (var part in _selectedParts)
			{
				IntRect b2 = ((PartInfo)part).Rect;

				if (!b.HasValue)
				{
					b = b2;
				}
				else
				{
					IntRect b3 = b.Value;
					b = IntRect.BoundRects(b3, b2);
				}
			}

			return b!.Value;
		}

		/// <summary>
		/// For the fill brush: a tile is prohibited exactly when no blueprint part covers it, so
		/// the fill stays on occupied tiles; every tile is reported as in bounds.
		/// </summary>
		bool TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
		{
			inBounds = true;

			return !ship.BlueprintParts.HasPartAt(tile, PartRectType.Normal, null);
		}

		/// <summary>
		/// Reports the covering part's rules as the tile type, or null for an empty tile.
		/// </summary>
		object? TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile)
		{
			return ship.BlueprintParts[tile, PartRectType.Normal]?.Rules;
		}
	}
}
