/*
 * Implements the build-mode tool that selects blueprint parts on the single selected ship and acts
 * on that selection: copy, cut, delete, paste, door removal, toggle and color edits, and selection
 * overlays with cost previews. The selection is a hash set that is culled to the current ship
 * before buttons are built, overlays drawn or edits made. Clipboard contents live in static lists
 * shared by every instance and are tagged with the ship rules they were copied under. While a
 * grabbed sub-state such as paste is set, context buttons and drawing go to it instead. Toggle,
 * color and delete edits also reach mirrored counterparts when the ship has build mirroring on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Overlays;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Graphics;

namespace Garvetix.Game.Gui.Build
{
	partial class SelectPartsState : BaseBuildState, TileBrush.IBrushable
	{
		/// <summary>
		/// Supplied by the constructor and invoked on every read of ClearOnEscape, so the answer
		/// can change between calls.
		/// </summary>
		private readonly Func<Boolean> _clearOnEscape;
		
		/// <summary>
		/// May briefly hold parts of a ship that is no longer selected; CullSelectedParts trims it
		/// before buttons, overlays, copy, cut and delete use it.
		/// </summary>
		private readonly HashSet<BlueprintPart> _selectedParts = new HashSet<BlueprintPart>();
		
		/// <summary>
		/// Backing field for GrabbedState; assign through the property so the old state is
		/// deselected and event handlers are moved.
		/// </summary>
		private BaseBuildState p_grabbedState;
		private Boolean _canSelect = true;
		
		/// <summary>
		/// Drag rectangle in camera-frame space, null when no drag is active; a size length under
		/// 0.01 is treated as a click rather than a box.
		/// </summary>
		private RotRect? _frSelectionRect;
		
		/// <summary>
		/// Static clipboard shared by all instances; each entry pairs the part's info with metadata
		/// captured at copy time.
		/// </summary>
		private static readonly List<(PartInfo Part, PartMetadata Metadata)> s_copiedParts = new List<(PartInfo, PartMetadata)>();
		/// <summary>
		/// Doors touching the copied parts, stored once each even when several copied parts share a
		/// door.
		/// </summary>
		private static readonly List<DoorInfo> s_copiedDoors = new List<DoorInfo>();
		/// <summary>
		/// Rules the clipboard was copied under; paste is offered only for a ship whose rules
		/// compare equal to these.
		/// </summary>
		private static ShipRules s_copiedShipRules;
		
		private readonly ImageButton _cancelBtn;
		private readonly ImageButton _copyBtn;
		private readonly ImageButton _cutBtn;
		private readonly ImageButton _deleteBtn;
		private readonly ImageButton _pasteBtn;
		/// <summary>
		/// One button per editor-visible toggle rule, built once in the constructor and shown or
		/// hidden per refresh by UpdateToggleButtons.
		/// </summary>
		private readonly List<BasePartBuildToggleButton> _toggleButtons = new List<BasePartBuildToggleButton>();
		private readonly List<PartBuildColorPickerButton> _colorButtons = new List<PartBuildColorPickerButton>();
		
		public override Boolean ClearOnEscape {
			get {
				return _clearOnEscape.Invoke();
			}
		}
		
		public BaseBuildState GrabbedState {
			get {
				return this.p_grabbedState;
			}
			// Does nothing when the same instance is assigned again, so a state is never
			// re-selected or subscribed twice. The old state is deselected and unsubscribed before
			// the new one is selected and subscribed, so only the current state's Executed reaches
			// OnGrabStateExecuted.
			private set {
				if (value != this.p_grabbedState) {
					if (this.p_grabbedState != null) {
						this.p_grabbedState.OnDeselected();
						this.p_grabbedState.Executed -= new EventHandler<EventArgs>(this.OnGrabStateExecuted);
					}
					this.p_grabbedState = value;
					if (this.p_grabbedState != null) {
						this.p_grabbedState.OnSelected();
						this.p_grabbedState.Executed += new EventHandler<EventArgs>(this.OnGrabStateExecuted);
					}
				}
			}
		}
		public Boolean HasSelectedParts {
			get {
				return _selectedParts.Count > 0;
			}
		}
		
		/// <summary>
		/// Used for contiguous click selection; it asks this class, through the IBrushable members
		/// at the end of the file, which tiles are prohibited and what type each tile has.
		/// </summary>
		private readonly FillTileBrush _fillBrush = new FillTileBrush();
		
		/// <summary>
		/// Renderers are created lazily on first queued outline and disposed in OnDeselected: one
		/// set for the confirmed selection and one for the tentative drag, each split into selected
		/// parts and their unselected mirror counterparts.
		/// </summary>
		private BatchedNineSliceRenderer<BlueprintPart> _nineSliceOverlays;
		private BatchedNineSliceRenderer<BlueprintPart> _mirroredNineSliceOverlays;
		private BatchedNineSliceRenderer<BlueprintPart> _tentativeNineSliceOverlays;
		private BatchedNineSliceRenderer<BlueprintPart> _tentativeMirroredNineSliceOverlays;
		
		/// <summary>
		/// Hovered part from the previous frame; crew paths and cursor text are rebuilt only when
		/// the hovered part changes, and the cached results below are reused otherwise.
		/// </summary>
		private BlueprintPart _lastHoverPart;
		private readonly List<(List<IntVector2> positions, CappedLine line)> _crewPaths = new List<(List<IntVector2> positions, CappedLine line)>();
		private readonly StringBuilder _extraCursorText = new StringBuilder();
		
		/// <summary>
		/// Guards checked by the change handlers so that events raised while buttons are refreshed
		/// from the selection are not sent out as user edits.
		/// </summary>
		private Boolean _updatingToggleButtons;
		private Boolean _updatingColorButtons;
		
		/// <summary>
		/// Both gameGui and clearOnEscape are required. The five fixed buttons share the square
		/// button style at 50 by 50; copy, cut and delete get hotkeys, while paste and cancel are
		/// wired only to clicks here.
		/// </summary>
		public SelectPartsState(GameRoot game, GameGui gameGui, IBuildModeProvider buildModeProvider, Func<Boolean> clearOnEscape) : 
				base(game, buildModeProvider) {
			if (gameGui == null) {
				throw new ArgumentNullException("gameGui");
			}
			
			if (clearOnEscape == null) {
				throw new ArgumentNullException("clearOnEscape");
			}
			
			this._clearOnEscape = clearOnEscape;
			this._cancelBtn = new ImageButton(Rules.CancelPastePartsSprite);
			this._cancelBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			this._cancelBtn.Size = new Vector2(50F, 50F);
			this._cancelBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/CancelPasteTip");
			this._cancelBtn.Clicked += new EventHandler<EventArgs>(this.OnCancelClicked);
			this._copyBtn = new ImageButton(Rules.CopyPartsSprite);
			this._copyBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			this._copyBtn.Size = new Vector2(50F, 50F);
			this._copyBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/CopyTip");
			this._copyBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/NoPartsSelected");
			this._copyBtn.Hotkey = Inputs.Design.CopySelected;
			this._copyBtn.Clicked += new EventHandler<EventArgs>(this.OnCopyClicked);
			this._cutBtn = new ImageButton(Rules.CutPartsSprite);
			this._cutBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			this._cutBtn.Size = new Vector2(50F, 50F);
			this._cutBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/CutTip");
			this._cutBtn.Hotkey = Inputs.Design.CutSelected;
			this._cutBtn.Clicked += new EventHandler<EventArgs>(this.OnCutClicked);
			this._deleteBtn = new ImageButton(Rules.DeletePartsSprite);
			this._deleteBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			this._deleteBtn.Size = new Vector2(50F, 50F);
			this._deleteBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/DeleteTip");
			this._deleteBtn.Hotkey = Inputs.Design.Delete;
			this._deleteBtn.Clicked += new EventHandler<EventArgs>(this.OnDeleteClicked);
			this._pasteBtn = new ImageButton(Rules.PastePartsSprite);
			this._pasteBtn.CopySettingsFrom(WidgetRules.Instance.SquareButton);
			this._pasteBtn.Size = new Vector2(50F, 50F);
			this._pasteBtn.ToolTips.TextProvider = Localization.Strings.KeyString("BuildBox/PasteTip");
			this._pasteBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/NoPartsCopied");
			this._pasteBtn.Clicked += new EventHandler<EventArgs>(this.OnPasteClicked);
			{
				// Button order follows the order of the rule lists, and that is the order they
				// appear among the context buttons.
				foreach (PartToggleGuiRules toggleRules in gameGui.Rules.PartToggles) {
					if (toggleRules.ShowInEditor) {
						BasePartBuildToggleButton btn = BasePartBuildToggleButton.Create(gameGui, toggleRules);
						btn.ModeChanged += new EventHandler<EventArgs>(this.OnToggleBtnModeChanged);
						this._toggleButtons.Add(btn);
					}
				}
			}
			{
				foreach (PartColorGuiRules colorRules in gameGui.Rules.PartColors) {
					if (colorRules.ShowInEditor) {
						var btn = new PartBuildColorPickerButton(gameGui, colorRules);
						btn.ColorChanged += new EventHandler<EventArgs>(this.OnColorBtnColorChanged);
						btn.ColorChangeCommitted += new EventHandler<EventArgs>(this.OnColorBtnColorCommitted);
						this._colorButtons.Add(btn);
					}
				}
			}
		}
		
		/// <summary>
		/// Clearing GrabbedState through the property deselects and unsubscribes any sub-state.
		/// Renderers are disposed and nulled so the lazy creation in DrawOverlayImpl rebuilds them
		/// on the next selection.
		/// </summary>
		public override void OnDeselected() {
			this.GrabbedState = null;
			_selectedParts.Clear();
			this._lastHoverPart = null;
			this._frSelectionRect = null;
			this._nineSliceOverlays?.Dispose();
			this._nineSliceOverlays = null;
			this._mirroredNineSliceOverlays?.Dispose();
			this._mirroredNineSliceOverlays = null;
			this._tentativeNineSliceOverlays?.Dispose();
			this._tentativeNineSliceOverlays = null;
			this._tentativeMirroredNineSliceOverlays?.Dispose();
			this._tentativeMirroredNineSliceOverlays = null;
		}
		
		/// <summary>
		/// Returns true only when it cancelled a grabbed sub-state; the part selection itself is
		/// kept. With nothing grabbed it changes nothing and returns false.
		/// </summary>
		public override Boolean TryReset() {
			if (this.GrabbedState != null) {
				this.GrabbedState = null;
				this._frSelectionRect = null;
				return true;
			}
			return false;
		}
		
		public override void NoInput() => HandleHotkeys();
		
		/// <summary>
		/// With a grabbed state, only cancel and that state's buttons are offered. Otherwise the
		/// selection is culled and the toggle and color buttons refreshed before the edit buttons
		/// are enabled from the selection count and a trial removal.
		/// </summary>
		public override void GetContextButtons(List<Widget> btns) {
			base.GetContextButtons(btns);
			if (this.GrabbedState != null) {
				btns.Add(this._cancelBtn);
				this.GrabbedState.GetContextButtons(btns);
			} else {
				// Read before culling and used only for the paste check below; a null ship
				// disables paste.
				Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
				CullSelectedParts();
				UpdateToggleButtons();
				// Only toggle buttons that UpdateToggleButtons left active, meaning at least one
				// selected part has that toggle, are offered.
				btns.AddRange(from tb in this._toggleButtons where ((Widget)tb).SelfActive select tb);
				UpdateColorButtons();
				btns.AddRange(from cb in this._colorButtons where cb.SelfActive select cb);
				btns.Add(this._copyBtn);
				btns.Add(this._cutBtn);
				btns.Add(this._deleteBtn);
				if (_selectedParts.Count > 0) {
					this._copyBtn.SelfInputActive = true;
					// Cut and delete share this one trial removal result, since cut also removes
					// the selection.
					Boolean canDelete = CanDeleteSelectedParts();
					this._deleteBtn.SelfInputActive = canDelete;
					this._cutBtn.SelfInputActive = canDelete;
					if (canDelete == false) {
						// The tooltip explains a failed trial removal; when removal is allowed the
						// input is enabled, so the disabled tooltip is not shown.
						this._deleteBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/CantRemoveSelected");
						this._cutBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/CantRemoveSelected");
					}
				} else {
					this._copyBtn.SelfInputActive = false;
					this._deleteBtn.SelfInputActive = false;
					this._cutBtn.SelfInputActive = false;
					this._deleteBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/NoPartsSelected");
					this._cutBtn.ToolTips.InputDisabledTextProvider = Localization.Strings.KeyString("BuildBox/NoPartsSelected");
				}
				btns.Add(this._pasteBtn);
				// Paste is enabled only when the selected ship uses the same ship rules the
				// clipboard was copied under, and the clipboard holds at least one part or door. With
				// no selected ship, paste is disabled.
				this._pasteBtn.SelfInputActive = ship != null && ship.Rules == s_copiedShipRules && (s_copiedParts.Count > 0 || s_copiedDoors.Count > 0);
				// A null shader restores the normal icon; disabled buttons are drawn with the
				// shared disabled-icon shader.
				this._copyBtn.ImageSprite.Shader = this._copyBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				this._cutBtn.ImageSprite.Shader = this._cutBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				this._deleteBtn.ImageSprite.Shader = this._deleteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
				this._pasteBtn.ImageSprite.Shader = this._pasteBtn.SelfInputActive ? null : WidgetRules.Instance.DisabledIconShader;
			}
		}
		
		/// <summary>
		/// Adds every blueprint part of the selected ship to the existing selection without
		/// clearing it first, then drops any grabbed sub-state. With no ship, only the sub-state is
		/// dropped.
		/// </summary>
		public void SelectAll() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship != null) {
				foreach (BlueprintPart part in ship.BlueprintParts) {
					this._selectedParts.Add(part);
				}
			}
			this.GrabbedState = null;
		}
		
		/// <summary>
		/// Replaces the static clipboard with the given parts and their doors. The clipboard is
		/// cleared before the rules check, so a part with other ship rules throws after earlier
		/// parts were already added, and s_copiedShipRules is set only after the whole loop
		/// succeeds.
		/// </summary>
		public void CopyParts(HashSet<BlueprintPart> parts, ShipRules shipRules, Boolean crewAssignments = true, Boolean resourceAssignments = true) {
			if (parts == null) {
				throw new ArgumentNullException("parts");
			}
			
			if (shipRules == null) {
				throw new ArgumentNullException("shipRules");
			}
			s_copiedParts.Clear();
			s_copiedDoors.Clear();
			foreach (BlueprintPart part in parts) {
				if (part.Rules.ShipRules != shipRules) {
					throw new InvalidOperationException("Copying part with non-matching ship rules.");
				}
				// Metadata receives the set's Contains as a membership test along with the crew
				// and resource assignment flags.
				s_copiedParts.Add(((PartInfo)part, new PartMetadata(part.Ship, part, parts.Contains, crewAssignments, resourceAssignments)));
				foreach (BlueprintDoor door in part.GetBlueprintDoors()) {
					// Linear Contains keeps each shared door once; for example, two copied parts
					// sharing one door store that door once.
					if (s_copiedDoors.Contains(door) == false) {
						s_copiedDoors.Add(door);
					}
				}
			}
			s_copiedShipRules = shipRules;
		}
		
		/// <summary>
		/// Builds a throwaway ship with the same rules and an empty name, recreates each selected
		/// part at its location, rotation and flip, and adds each part's doors where CanAddDoorAt
		/// allows. Physical parts are matched only when the blueprint is valid, and the ship is
		/// disposed once ShowSaveDialog returns.
		/// </summary>
		public void SaveSelectedParts() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship != null) {
				using (Ship newShip = new Ship(ship.Rules, "")) {
					foreach (BlueprintPart part in this._selectedParts) {
						newShip.BlueprintParts.CreateBlueprintPart(part.Rules, part.Location, part.Rotation, part.FlipX);
						foreach (BlueprintDoor door in part.GetBlueprintDoors()) {
							if (newShip.BlueprintDoors.CanAddDoorAt(door.Location, false, true, false)) {
								newShip.BlueprintDoors.CreateBlueprintDoor(door.Rules, door.Location);
							}
						}
					}
					if (newShip.UpdateBlueprintValidity()) {
						newShip.MatchPhysicalToBlueprints(true);
					}
					newShip.ShowSaveDialog(true);
				}
			}
		}
		
		/// <summary>
		/// With an empty clipboard it changes nothing and returns false. Otherwise the paste
		/// sub-state takes the static lists and the mouse offset, and the selection and drag
		/// rectangle are cleared.
		/// </summary>
		public Boolean SwitchToPasteMode(Vector2 mouseLocOffset = default(Vector2)) {
			if (s_copiedParts.Count > 0 || s_copiedDoors.Count > 0) {
				this.GrabbedState = new PastePartsState(this.Game, this._buildModeProvider, s_copiedShipRules, s_copiedParts, s_copiedDoors, mouseLocOffset);
				this._selectedParts.Clear();
				this._frSelectionRect = null;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// For each button, collects the current mode of every selected part that has the toggle
		/// and the union of that toggle's unlocked choices. For example, two selected parts in
		/// modes 0 and 1 give {0, 1}, and both modes are passed to SetMultipleSelected. With no
		/// such part, the button is hidden.
		/// </summary>
		private void UpdateToggleButtons() {
			this._updatingToggleButtons = true;
			foreach (BasePartBuildToggleButton toggleButton in this._toggleButtons) {
				using (TempHashSet<Int32> toggleModes = TempHashSet<Int32>.Alloc()) {
					using (TempHashSet<Int32> availChoices = TempHashSet<Int32>.Alloc()) {
						foreach (BlueprintPart part in this._selectedParts) {
							PartUIToggleRules toggleRules;
							if (part.Rules.UIToggleComponentsByID.TryGetValue(toggleButton.Rules.ToggleID, out toggleRules)) {
								Int32 toggleMode;
								// A missing entry, keyed by the part's save data and toggle id,
								// means the state was never changed, so the rule default is used.
								if (part.Ship.Metadata.PartUIToggleStates.TryGetValue((new PartSaveData(part), toggleButton.Rules.ToggleID), out toggleMode) == false) {
									toggleMode = toggleRules.Default;
								}
								toggleModes.Add(toggleMode);
								// The part rule's own choice list takes precedence; null falls
								// back to every choice on the button.
								IEnumerable<Int32> choices = toggleRules.AvailableChoices ?? from c in toggleButton.Rules.Choices select c.ModeNum;
								availChoices.AddRange(from c in choices
									where this.Game.Mode.IsToggleChoiceLocked(part.Rules, toggleRules.ToggleID, c, part.Ship) == false
									select c);
							}
						}
						if (toggleModes.Count > 0) {
							((Widget)toggleButton).SelfActive = true;
							toggleButton.SetMultipleSelected(toggleModes);
							toggleButton.SetAvailableChoices(availChoices);
						} else {
							((Widget)toggleButton).SelfActive = false;
						}
					}
				}
			}
			this._updatingToggleButtons = false;
		}
		
		/// <summary>
		/// Gathers selected parts and, with mirroring on, unselected mirror counterparts. A part is
		/// skipped when it lacks the toggle, when its rule limits choices and excludes the mode, or
		/// when the mode is locked. Built parts get a live toggle input; blueprint-only parts get a
		/// metadata input. Both are queued through the net manager rather than applied here.
		/// </summary>
		private void OnToggleBtnModeChanged(Object sender, EventArgs e) {
			if (_updatingToggleButtons) {
				return;
			}
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			BasePartBuildToggleButton clickedBtn = (BasePartBuildToggleButton)sender;
			using (TempList<BlueprintPart> allParts = TempList<BlueprintPart>.Alloc()) {
				allParts.AddRange(_selectedParts);
				// Comparing with true treats a null ship as mirroring off.
				if (ship?.Metadata.BuildMirrorEnabled == true) {
					foreach (BlueprintPart part in _selectedParts) {
						foreach (BlueprintPart otherPart in GetMirroredParts(part)) {
							if (_selectedParts.Contains(otherPart) == false) {
								allParts.Add(otherPart);
							}
						}
					}
				}
				foreach (BlueprintPart part in allParts) {
					PartUIToggleRules partToggleRules;
					if (part.Rules.UIToggleComponentsByID.TryGetValue(clickedBtn.Rules.ToggleID, out partToggleRules) == false) {
						continue;
					}
					if (partToggleRules.AvailableChoices != null && partToggleRules.AvailableChoices.Contains(clickedBtn.Mode) == false) {
						continue;
					}
					if (Game.Mode.IsToggleChoiceLocked(part.Rules, partToggleRules.ToggleID, clickedBtn.Mode, part.Ship)) {
						continue;
					}
					Part physicalPart = part.MatchingPhysicalPart;
					if (physicalPart != null) {
						PartUIToggle toggle = PartUIToggle.GetOnPart(physicalPart, clickedBtn.Rules.ToggleID);
						if (toggle != null) {
							MPSetUITogglesInput input = new MPSetUITogglesInput(toggle, clickedBtn.Mode);
							input.IsBuildMode = true;
							Game.NetManager.EnqueueInput(input);
						}
					} else {
						PartSaveData saveData = new PartSaveData(part);
						MPSetUIToggleMetadataInput input = new MPSetUIToggleMetadataInput(part.Ship, saveData, clickedBtn.Rules.ToggleID, clickedBtn.Mode);
						Game.NetManager.EnqueueInput(input);
					}
				}
			}
		}
		
		private void OnColorBtnColorChanged(Object sender, EventArgs e) {
			OnColorBtnColorChanging((PartBuildColorPickerButton)sender, false);
		}
		
		private void OnColorBtnColorCommitted(Object sender, EventArgs e) {
			OnColorBtnColorChanging((PartBuildColorPickerButton)sender, true);
		}
		
		/// <summary>
		/// Follows the same path as the toggle handler, but the only filter is whether the part has
		/// the color component; there is no choice or lock check. The commit flag separates live
		/// changes from committed ones at the two call sites.
		/// </summary>
		private void OnColorBtnColorChanging(PartBuildColorPickerButton colorBtn, Boolean commit) {
			if (_updatingColorButtons) {
				return;
			}
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			using (TempList<BlueprintPart> allParts = TempList<BlueprintPart>.Alloc()) {
				allParts.AddRange(_selectedParts);
				if (ship?.Metadata.BuildMirrorEnabled == true) {
					foreach (BlueprintPart part in _selectedParts) {
						foreach (BlueprintPart otherPart in GetMirroredParts(part)) {
							if (_selectedParts.Contains(otherPart) == false) {
								allParts.Add(otherPart);
							}
						}
					}
				}
				foreach (BlueprintPart part in allParts) {
					if (part.Rules.UIColorComponentsByID.ContainsKey(colorBtn.Rules.ColorID) == false) {
						continue;
					}
					Part physicalPart = part.MatchingPhysicalPart;
					if (physicalPart != null) {
						PartUIColor colorComp = PartUIColor.GetOnPart(physicalPart, colorBtn.Rules.ColorID);
						if (colorComp != null) {
							MPSetUIColorsInput input = new MPSetUIColorsInput(colorComp, colorBtn.Color);
							input.IsBuildMode = true;
							Game.NetManager.EnqueueInput(input);
						}
					} else {
						PartSaveData saveData = new PartSaveData(part);
						MPSetUIColorMetadataInput input = new MPSetUIColorMetadataInput(part.Ship, saveData, colorBtn.Rules.ColorID, colorBtn.Color);
						Game.NetManager.EnqueueInput(input);
					}
				}
			}
		}
		
		/// <summary>
		/// Adds to the caller's set without clearing it. The frame rectangle is regularized and
		/// moved to world space. A click-sized rectangle in contiguous mode fills outward from the
		/// clicked tile and collects the part on each tile; any other rectangle collects the parts
		/// it intersects.
		/// </summary>
		private void GetPartsToSelect(Ship ship, HashSet<BlueprintPart> parts) {
			RotRect frameSelection = Sim.Camera.ViewController.TransformFrameShapeToWorld<RotRect>(this._frSelectionRect.Value.Regularize());
			// The 0.01 test here is on the world-space size, while the drawing code tests the
			// frame-space size.
			if (frameSelection.Size.Length < 0.01F && Inputs.Design.ContiguousSelectionMode) {
				// If it is a tiny selection with contiguous mode, select the parts we brush over
				Vector2 point = ship.TransformPointFromWorld(frameSelection.Location);
				// A one-tile footprint turns the ship-local click point into the tile the fill
				// starts from.
				IntVector2 partLoc = BaseSelectionState.GetPartLoc(point, IntVector2.One);
				using (TempList<IntVector2> tiles = TempList<IntVector2>.Alloc()) {
					this._fillBrush.GetTiles(partLoc, partLoc, tiles, ship, this);
					for (Int32 i = 0; i < tiles.Count; i++) {
						BlueprintPart part = ship.BlueprintParts[tiles[i]];
						if (part != null) {
							parts.Add(part);
						}
					}
				}
			} else {
				ship.BlueprintParts.FindIntersectsWithWorldShape(frameSelection, parts);
				// Grows the result only for a click that hits exactly one part that is already
				// selected, while the same-type input was just released and append is held;
				// rotation is ignored when its own input was released.
				if (frameSelection.Size.Length < 0.01F && Inputs.Game.SelectSameTypedParts.WasReleased && Inputs.Game.AppendSelection && parts.Count == 1 && this._selectedParts.Contains(parts.GetAnyItem())) {
					// Add all parts of the same type if clicking a part that's already selected while holding AppendSelection
					BlueprintPart singlePart = parts.First();
					parts.AddRange(ship.BlueprintParts.GetPartsMatchingSelection(singlePart, Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased, true));
				}
			}
		}
		
		/// <summary>
		/// Runs only with a selected ship. The delete-doors hotkey queues every door on the
		/// selected parts, plus doors of unselected mirror counterparts, into one update, which is
		/// applied centered on the selection.
		/// </summary>
		private void HandleHotkeys() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null) {
				return;
			}
			if (Inputs.Design.DeleteDoors.WasPressed) {
				using (ShipUpdateInfo update = ShipUpdateInfo.Alloc(ship)) {
					foreach (BlueprintPart part in this._selectedParts) {
						foreach (BlueprintDoor door in part.GetBlueprintDoors()) {
							update.RemoveBlueprintDoor(door, !IsEditingBlueprints);
						}
						foreach (BlueprintPart partToMirror in GetMirroredParts(part)) { // Unselected mirrored parts also get their doors removed
							if (this._selectedParts.Contains(partToMirror) == false) {
								foreach (BlueprintDoor door in partToMirror.GetBlueprintDoors()) {
									update.RemoveBlueprintDoor(door, !IsEditingBlueprints);
								}
							}
						}
					}
					TryApplyUpdate(update, GetSelectedPartsCenter(ship));
				}
			}
		}
		
		/// <summary>
		/// Without this, switching ships would leave parts of the old ship in the selection; with
		/// no ship selected, everything is dropped.
		/// </summary>
		private void CullSelectedParts() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship != null) {
				this._selectedParts.RemoveWhere(p => p.Ship != ship);
			} else {
				this._selectedParts.Clear();
			}
		}
		
		/// <summary>
		/// Adds the value of the parts and their doors into totalCost, scaled by factor. Doors
		/// shared between parts count once through usedDoors. For example, two parts costing 10
		/// each that share a door costing 2, with factor -1, give -22 credits. Free mode adds
		/// nothing, and an unknown mode throws.
		/// </summary>
		private void AddValueForParts(Ship ship, IEnumerable<BlueprintPart> parts, ShipCost totalCost, Int32 factor = 1) {
			using (TempHashSet<BlueprintDoor> usedDoors = TempHashSet<BlueprintDoor>.Alloc()) {
				ConstructionMode mode = this.Sim.Mode.GetConstructionMode(ship);
				switch (mode) {
					case ConstructionMode.InstantCredits: {
						foreach (BlueprintPart part in parts) {
							totalCost.Credits += part.Rules.Cost * factor;
							foreach (BlueprintDoor door in part.GetBlueprintDoors()) {
								if (usedDoors.Add(door)) {
									totalCost.Credits += door.Rules.Cost * factor;
								}
							}
						}
						break;
					}
					case ConstructionMode.CrewResources:
					case ConstructionMode.InstantResources: {
						foreach (BlueprintPart part in parts) {
							foreach ((ID<ResourceRules> resID, Int32 num) in part.Rules.Resources) {
								totalCost.Resources.AddCount(resID, num * factor);
							}
							foreach (BlueprintDoor door in part.GetBlueprintDoors()) {
								if (usedDoors.Add(door)) {
									foreach ((ID<ResourceRules> resID, Int32 num) in door.Rules.Resources) {
										totalCost.Resources.AddCount(resID, num * factor);
									}
								}
							}
						}
						break;
					}
					case ConstructionMode.InstantFree: {
						break;
					}
					default: {
						throw new ArgumentOutOfRangeException();
					}
				}
			}
		}
		
		/// <summary>
		/// Dry run: the removal is staged on a throwaway update that is disposed without being
		/// applied. The part list is built exactly as DeleteSelectedParts builds it, so the button
		/// state matches what delete will attempt.
		/// </summary>
		private Boolean CanDeleteSelectedParts() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null) {
				return false;
			}
			using (ShipUpdateInfo test = ShipUpdateInfo.Alloc(ship)) {
				using (TempList<BlueprintPart> removalParts = TempList<BlueprintPart>.Alloc()) {
					removalParts.AddRange(this._selectedParts);
					if (ship.Metadata.BuildMirrorEnabled) { // Also add mirrored parts
						foreach (BlueprintPart part in this._selectedParts) {
							foreach (BlueprintPart otherPart in GetMirroredParts(part)) {
								if (this._selectedParts.Contains(otherPart) == false) {
									removalParts.Add(otherPart);
								}
							}
						}
					}
					return test.TryRemoveBlueprintParts(removalParts, !IsEditingBlueprints, out _);
				}
			}
		}
		
		/// <summary>
		/// With no ship, the clipboard is left as it was.
		/// </summary>
		private void CopySelectedParts() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null) {
				return;
			}
			CopyParts(this._selectedParts, ship.Rules);
		}
		
		/// <summary>
		/// Returns true only when the removal both stages and applies, and only then clears the
		/// selection. A failed apply plays the error sound; a failed staging returns false
		/// silently.
		/// </summary>
		private Boolean DeleteSelectedParts() {
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null) {
				return false;
			}
			using (ShipUpdateInfo update = ShipUpdateInfo.Alloc(ship)) {
				using (TempList<BlueprintPart> removalParts = TempList<BlueprintPart>.Alloc()) {
					removalParts.AddRange(this._selectedParts);
					if (ship.Metadata.BuildMirrorEnabled) {
						foreach (BlueprintPart part in this._selectedParts) {
							foreach (BlueprintPart otherPart in GetMirroredParts(part)) {
								if (this._selectedParts.Contains(otherPart) == false) {
									removalParts.Add(otherPart);
								}
							}
						}
					}
					if (update.TryRemoveBlueprintParts(removalParts, !IsEditingBlueprints, out _)) {
						if (TryApplyUpdate(update, GetSelectedPartsCenter(ship))) {
							this._selectedParts.Clear();
							return true;
						}
						PlayErrorSound();
					}
					return false;
				}
			}
		}
		
		private void OnCancelClicked(Object sender, EventArgs e) {
			this.GrabbedState = null;
			this._frSelectionRect = null;
		}
		
		private void OnCopyClicked(Object sender, EventArgs e) {
			CullSelectedParts();
			CopySelectedParts();
			this._frSelectionRect = null;
		}
		
		/// <summary>
		/// The trial check comes first so a removal that would fail does not overwrite the
		/// clipboard. Copying must happen before deleting because a successful delete clears the
		/// selection. Paste mode is entered only after a successful delete.
		/// </summary>
		private void OnCutClicked(Object sender, EventArgs e) {
			CullSelectedParts();
			if (this._selectedParts.Count > 0 && CanDeleteSelectedParts()) {
				CopySelectedParts();
				if (DeleteSelectedParts()) {
					SwitchToPasteMode();
				}
			}
		}
		
		/// <summary>
		/// The drag rectangle is reset only when the delete succeeds.
		/// </summary>
		private void OnDeleteClicked(Object sender, EventArgs e) {
			CullSelectedParts();
			if (this._selectedParts.Count > 0 && CanDeleteSelectedParts()) {
				if (DeleteSelectedParts()) {
					this._frSelectionRect = null;
				}
			}
		}
		
		private void OnPasteClicked(Object sender, EventArgs e) {
			SwitchToPasteMode();
		}
		
		/// <summary>
		/// Unions the ship-local rectangles of the selected parts and returns the centre in world
		/// space; an empty selection gives the ship's origin. For example, parts spanning x 0 to 2
		/// and 4 to 6 give bounds 0 to 6 and a centre x of 3.
		/// </summary>
		private Vector2 GetSelectedPartsCenter(Ship ship) {
			Rect? bounds = null;
			foreach (BlueprintPart part in this._selectedParts) {
				if (bounds.HasValue == false) {
					bounds = part.Rect;
				} else {
					bounds = Rect.BoundRects(bounds.Value, part.Rect);
				}
			}
			return ship.TransformPointToWorld((bounds == null) ? Vector2.Zero : bounds.Value.Center);
		}
		
		/// <summary>
		/// Drops the sub-state after it executes unless append is held, so holding append keeps it
		/// for repeated use.
		/// </summary>
		private void OnGrabStateExecuted(Object sender, EventArgs e) {
			if ((Boolean)Inputs.Game.AppendSelection == false) {
				this.GrabbedState = null;
			}
		}
		
		/// <summary>
		/// Unions the integer rectangles of the selected parts; with an empty selection, reading
		/// Value throws InvalidOperationException.
		/// </summary>
		private IntRect GetBounds() {
			IntRect? selectionRect = null;
			foreach (BlueprintPart part in this._selectedParts) {
				PartInfo partInfo = part;
				IntRect partRect = partInfo.Rect;
				if (selectionRect.HasValue == false) {
					selectionRect = partRect;
				} else {
					IntRect rect = selectionRect.Value;
					selectionRect = IntRect.BoundRects(ref rect, ref partRect);
				}
			}
			return selectionRect.Value;
		}
		
		protected override void DrawUnderlayImpl() {
			this.GrabbedState?.DrawUnderlay();
		}
		
		/// <summary>
		/// A grabbed sub-state takes over drawing entirely. Otherwise confirmed outlines are drawn
		/// first. A drag then adds tentative outlines and a cost preview, and a click-sized drag
		/// also adds buff info and crew paths for the hovered part. Finally the box is drawn for a
		/// real drag, or status bars for a damaged part under the cursor.
		/// </summary>
		protected override void DrawOverlayImpl() {
			if (this.GrabbedState != null) {
				this._lastHoverPart = null;
				this.GrabbedState.DrawOverlay();
				return;
			}
			CullSelectedParts();
			Ship ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null) {
				this._lastHoverPart = null;
				return;
			}
			if (this._selectedParts.Count > 0) {
				// Confirmed outlines are hidden while a fresh, non-append selection press is
				// active, unless the GUI consumed the input.
				if ((Boolean)Inputs.Game.Selection == false || (Boolean)Inputs.Game.AppendSelection || Game.Gui.Reacted) {
					using (Halfling.App.Graphics.PushTransformMultiply(ship.WorldTransform)) {
						foreach (BlueprintPart part in this._selectedParts) {
							if (this._nineSliceOverlays == null) {
								this._nineSliceOverlays = new BatchedNineSliceRenderer<BlueprintPart>(Rules.SelectedPartNineSlice, null);
							}
							// Outlines are queued for each part and then drawn in one batch per
							// renderer below.
							this._nineSliceOverlays.QueueNineSlice(part, part.Rect, default(Direction), 1F, 1F);
							foreach (BlueprintPart mirroredPart in GetMirroredParts(part)) {
								if (this._selectedParts.Contains(mirroredPart) == false) {
									if (this._mirroredNineSliceOverlays == null) {
										this._mirroredNineSliceOverlays = new BatchedNineSliceRenderer<BlueprintPart>(Rules.SelectedMirroredPartNineSlice, null);
									}
									this._mirroredNineSliceOverlays.QueueNineSlice(mirroredPart, mirroredPart.Rect, default(Direction), 1F, 1F);
								}
							}
						}
						this._nineSliceOverlays?.Draw(Sim);
						this._mirroredNineSliceOverlays?.Draw(Sim);
					}
				}
			}
			// When the GUI consumed input, hover, drag and cost visuals are skipped for this
			// frame.
			if (Game.Gui.Reacted) {
				return;
			}
			using (ShipCost extraCost = ShipCost.Alloc()) {
				if (this._frSelectionRect != null) {
					using (Halfling.App.Graphics.PushTransformMultiply(ship.WorldTransform)) {
						using (TempHashSet<BlueprintPart> tentativeParts = TempHashSet<BlueprintPart>.Alloc()) {
							GetPartsToSelect(ship, tentativeParts);
							BlueprintPart hoverPart = null;
							foreach (BlueprintPart part in tentativeParts) {
								// Uses the frame-space size; if a click-sized drag yields several
								// parts, the last one iterated becomes the hover part.
								if (this._frSelectionRect.Value.Size.Length < 0.01F) {
									DrawBuffInfoForPart(part);
									hoverPart = part;
								}
								if (this._tentativeNineSliceOverlays == null) {
									this._tentativeNineSliceOverlays = new BatchedNineSliceRenderer<BlueprintPart>(Rules.TentativeSelectedPartNineSlice, null);
								}
								this._tentativeNineSliceOverlays.QueueNineSlice(part, part.Rect, default(Direction), 1F, 1F);
								foreach (BlueprintPart mirroredPart in GetMirroredParts(part)) {
									if (tentativeParts.Contains(mirroredPart) == false) {
										if (this._frSelectionRect.Value.Size.Length < 0.01F) {
											DrawBuffInfoForPart(mirroredPart);
										}
										if (this._tentativeMirroredNineSliceOverlays == null) {
											this._tentativeMirroredNineSliceOverlays = new BatchedNineSliceRenderer<BlueprintPart>(Rules.TentativeSelectedMirroredPartNineSlice, null);
										}
										this._tentativeMirroredNineSliceOverlays.QueueNineSlice(mirroredPart, mirroredPart.Rect, default(Direction), 1F, 1F);
									}
								}
							}
							this._tentativeNineSliceOverlays?.Draw(Sim);
							this._tentativeMirroredNineSliceOverlays?.Draw(Sim);
							if (hoverPart != null) {
								if (hoverPart != this._lastHoverPart) {
									this._crewPaths.Clear();
									this._extraCursorText.Clear();
									GetCrewPathInfo(ship, hoverPart, 
											this._crewPaths, this._extraCursorText, (part, id) => GetToggleMode(ship, part, id));
								}
								DrawCrewPaths(this._crewPaths);
								this._lastHoverPart = hoverPart;
								// When the hovered part is already selected, the preview shows the
								// whole selection's value negated; otherwise it adds the tentative
								// parts' value.
								if (this._selectedParts.Contains(hoverPart)) {
									AddValueForParts(ship, this._selectedParts, extraCost, -1);
								} else if (tentativeParts.Count > 0) {
									AddValueForParts(ship, tentativeParts, extraCost);
								}
							} else {
								this._crewPaths.Clear();
								this._extraCursorText.Clear();
								this._lastHoverPart = null;
								if (tentativeParts.Count > 0) {
									AddValueForParts(ship, tentativeParts, extraCost);
								}
							}
						}
					}
				}
				// Only a real box drag draws a fill quad and four edges, each edge using the
				// matching UV edge of the outline sprite.
				if (this._frSelectionRect != null && this._frSelectionRect.Value.Size.Length >= 0.01F) {
					RotRect viewRect = Sim.Camera.ViewController.TransformFrameShapeToWorld<RotRect>(this._frSelectionRect.Value.Regularize());
					Halfling.App.Graphics.SetToMaterial(Rules.PartSelectionFillSprite);
					Halfling.App.Graphics.Draw(new Quad(viewRect, Rules.PartSelectionFillSprite));
					Halfling.App.Graphics.SetToMaterial(Rules.PartSelectionOutlineSprite);
					Halfling.App.Graphics.Draw(new Seg(viewRect.Edge1, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.LeftEdge));
					Halfling.App.Graphics.Draw(new Seg(viewRect.Edge2, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.TopEdge));
					Halfling.App.Graphics.Draw(new Seg(viewRect.Edge3, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.RightEdge));
					Halfling.App.Graphics.Draw(new Seg(viewRect.Edge4, Rules.PartSelectionOutlineSprite.VertexColor, Rules.PartSelectionOutlineSprite.UVRect.BottomEdge));
				} else {
					// Reached with no drag or a click-sized one; only a part with positive damage
					// shows status bars.
					Part partUnderCursor = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
					if (partUnderCursor != null && partUnderCursor.Damage > 0) {
						Sim.Overlays.DrawStatusBarsFor(partUnderCursor);
					}
				}
				// Cursor text is drawn only when the preview cost is non-empty; the crew path text
				// is passed only when some was built.
				if (extraCost.IsEmpty == false) {
					DrawCostTextUnderCursor(extraCost, ship, false, false, (this._extraCursorText.Length > 0) ? this._extraCursorText.ToString() : null);
				}
			}
		}
		
		/// <summary>
		/// Tiles without a normal part are prohibited, so the fill brush stays within the ship's
		/// parts; inBounds is always reported as true.
		/// </summary>
		Boolean TileBrush.IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out Boolean inBounds) {
			inBounds = true;
			return ship.BlueprintParts.HasPartAt(tile, PartRectType.Normal) == false;
		}
		
		/// <summary>
		/// The part's rules serve as the tile type the brush compares; an empty tile gives null.
		/// </summary>
		Object TileBrush.IBrushable.GetTileType(Ship ship, IntVector2 tile) {
			return ship.BlueprintParts[tile]?.Rules;
		}
	}
}
