/*
 * Runs the crew-role editor for the single selected ship as a window docked at the bottom of the
 * screen. The constructor builds the widget tree: undo/redo and an options menu in the title bar,
 * a roster button with a live crew count, tool buttons tied to the game GUI's shared state
 * selection manager, and a scrolling box of role buttons that can be dragged to reorder. While
 * active, OnUpdatingUIState runs before input each frame; it closes the toolbox when the selection
 * changes and otherwise keeps buttons, context widgets and role buttons in step with the ship.
 * Every role edit builds a RoleUpdateInfo, registers it in the ship's RoleHistory and enqueues an
 * MPUpdateRoleInput on the net manager. Activation saves the camera and tool state and
 * deactivation restores it, while static clipboard fields outlive any one ship.
 */
using System;
using System.Collections.Generic;
using Garvetix.Gui;
using Garvetix.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling.Collections;
using Halfling.Pooling;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.DragAndDrop;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Layout;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Timing;
using WidgetRules = Garvetix.Gui.WidgetRules;

namespace Garvetix.Game.Gui.Crew
{
	partial class CrewToolbox : LayoutBox, IShipToolbox
	{
		public GameRoot Game { get; }

		public SimRoot Sim => Game.Sim;
		public CrewGuiRules Rules => Game.Rules.GameGui.Crew;

		public Widget PrimaryWidget { get; }

		/// <summary>
		/// Reads and writes the selection of the select-crew button, which the constructor
		/// registers with the SelectCrewState in the game GUI's selection states.
		/// </summary>
		public bool IsSelectCrewStateActive {
			get => _selectCrewBtn.IsSelected;
			set => _selectCrewBtn.IsSelected = value;
		}
		public bool IsInTargetMode => _targetToolBtn.IsSelected;

		/// <summary>
		/// Role clipboard shared by every toolbox instance and ship, filled with clones by
		/// OnCopyRolesClicked so pasted roles never share objects with the source ship; the paste
		/// submenu is input-enabled each frame only while this list is non-empty.
		/// </summary>
		public static readonly List<Role> CopiedRoles = new List<Role>();
		/// <summary>
		/// Single-role clipboard written by a RoleButton's Copy item and read by the paste items of
		/// every role button's menu, which stay disabled while it is null.
		/// </summary>
		public static Role CopiedRole;
		/// <summary>
		/// Saved from the target tool on deactivation and applied again on activation, so target
		/// mode survives closing and reopening the toolbox, even for a different ship.
		/// </summary>
		public static bool WasInTargetMode;

		/// <summary>
		/// Their input-active state follows the ship's RoleHistory every frame; the icon shader is
		/// swapped between the disabled shader and none as input is deactivated and activated.
		/// </summary>
		private readonly ImageButton _undoBtn,
		                             _redoBtn;
		/// <summary>
		/// Kept as fields only so OnUpdatingUIState can enable them depending on whether the
		/// clipboard and the saved default roles hold anything.
		/// </summary>
		private readonly MenuSubCategory _pasteRoles, _loadDefaultRoles;
		/// <summary>
		/// Extra text renderer drawn inside the roster button, showing assigned crew over total
		/// capacity with inline XML formatting.
		/// </summary>
		private readonly WidgetTextRenderer _rosterCount;
		private readonly ImageListItem _selectCrewBtn;
		/// <summary>
		/// Kept because remove-selected, crew transfer and the roster window all act on this
		/// state's crew selection.
		/// </summary>
		private readonly SelectCrewState _selectCrewState;
		private readonly ToggledImageButton _targetToolBtn;

		/// <summary>
		/// Band along the bottom of the toolbox (Top = -60) whose children are the context widgets
		/// supplied by the current BaseCrewState; OnUpdatingUIState syncs it every frame.
		/// </summary>
		private readonly LayoutBox _contextBox;
		private readonly ScrollBox _rolesBox;
		/// <summary>
		/// Keyed by Role object identity; UpdateRoles treats an entry as stale when the ship's role
		/// with that ID is no longer the same object, and replaces its button.
		/// </summary>
		private readonly Dictionary<Role, RoleButton> _roleButtons = new Dictionary<Role, RoleButton>();
		private readonly Button _addRoleBtn;
		/// <summary>
		/// Created on the first roster click, then only toggled.
		/// </summary>
		private RosterWindow _rosterWindow;

		private ToggledImageButton _mirrorBtn;
		/// <summary>
		/// One adjuster per mirror axis; they are children of the GUI root rather than of this
		/// toolbox, so OnSelfDeactivated hides them explicitly.
		/// </summary>
		private readonly CenterlineAdjuster _centerlineX, _centerlineY, _centerlineNESW, _centerlineNWSE;

		/// <summary>
		/// Saved on activation and written back on deactivation so the ships card's direct-control
		/// setting is restored.
		/// </summary>
		private bool _wasInDirectControlMode;
		/// <summary>
		/// Camera target rotation and zoom captured on activation for restoring on deactivation,
		/// depending on the auto-rotate and restore-zoom settings.
		/// </summary>
		private Direction _prevCameraTargetRot;
		private float _prevCameraTargetZoom;
		/// <summary>
		/// Set when rendering starts so OnDrawOverlays skips the first frame.
		/// </summary>
		private bool _firstActiveFrame;
		/// <summary>
		/// The ship being edited; set on activation and cleared last on deactivation, so handlers
		/// that can run while closed check it for null.
		/// </summary>
		private Ship _ship;
		/// <summary>
		/// Last ship that was edited; it keeps the overlay drawing while the toolbox fades out
		/// after _ship has been cleared.
		/// </summary>
		private Ship _overlayShip;

		/// <summary>
		/// Set and cleared by RoleButton mouse enter and leave; OnDrawOverlays pulses the quarters
		/// of this role.
		/// </summary>
		public Role HoveredRole { get; private set; }
		Widget.WidgetRenderSettings IShipToolbox.RenderSettings => base.RenderSettings;
		bool IShipToolbox.SelfActive { set => SelfActive = value; }

		/// <summary>
		/// Throws ArgumentNullException for a null game or gameGui. The toolbox starts inactive;
		/// everything that depends on a ship is bound later in OnSelfActivated.
		/// </summary>
		public CrewToolbox(GameRoot game, GameGui gameGui)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));
			Game = game;

			// With fill anchoring, no nine-slice and no input blocking, the toolbox is an
			// invisible full-screen container; only the window, the context box and their children
			// show or take input.
			AnchorRect = AnchorPresets.Fill;
			NineSlice.Flags = NineSliceFlags.None;
			InputBlockMode = InputBlockMode.None;
			SelfActive = false;

			// Both influencers get weight 1 - weightFunc(), so at full weight the toolbox is drawn
			// normally, and as the weight falls toward zero it fades to transparent and shifts by
			// (0, 50), taking 0.1 seconds each way.
			Triggers.Add(new WidgetSelfActiveTweenTrigger(
				(widget, weightFunc) => {
					widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
					                                                        () => 1 - weightFunc()));
					widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, 50),
					                                                         () => 1 - weightFunc()));
				}
			) {
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true,
			});
			// Plays the shared dialog open and close sounds whenever the toolbox is activated or
			// deactivated.
			Triggers.Add(new WidgetActivatedTrigger(
				_ => App.Audio.Play(Garvetix.Gui.WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface, false)));
			Triggers.Add(new WidgetDeactivatedTrigger(
				_ => App.Audio.Play(Garvetix.Gui.WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface, false)));

			ToolTipDisplay = gameGui.ToolTipLabelAbove;

			// Fixed 168-unit-tall window docked at the bottom, with its resize, drag and raise
			// controllers and its scroll bars switched off below.
			var window = new WindowBox(Garvetix.Gui.WidgetRules.Instance.FixedWindowBox) {
				TitleTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/Title"),
				Height = 168,
				DockMode = DockMode.Bottom,
				NineSlice = { Flags = NineSliceFlags.AllButTopLeft },
			};
			window.TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
			window.TitleLabel.TextRenderer.Padding = new Borders(10, 0, 0, 0);
			window.ResizeController.SelfActive = false;
			window.DragController.SelfActive = false;
			window.TitleBox.DockedChildren.BorderPadding = new Borders(2, 0, 2, 0);
			window.ScrollBarController.ShowVertical = ScrollBarShowMode.Unconditional;
			window.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Unconditional;
			window.HorizontalScrollBar.SelfActive = false;
			window.VerticalScrollBar.SelfActive = false;
			window.RaiseController.SelfActive = false;
			window.AutoClose = false;
			// The close button's hotkey is the same Crew.OpenClose input, so that key also closes
			// the toolbox.
			window.CloseButton.Clicked += OnCloseClicked;
			window.CloseButton.Hotkey = Inputs.Crew.OpenClose;
			DockedChildren.Add(window);
			// Registered as an indicator blocker; the context widgets are added to and removed
			// from the same list as they come and go in OnUpdatingUIState.
			gameGui.IndicatorBlockers.Add(window);
			// AdjustViewingRect uses this widget's top edge to shrink the view rect.
			PrimaryWidget = window;

			// Anchored across the bottom with Top = -60, laid out centre-bottom, with clipping and
			// culling off so context widgets may extend past the band.
			_contextBox = new LayoutBox {
				AnchorRect = AnchorPresets.BottomStretch,
				Top = -60,
				NineSlice = { Flags = NineSliceFlags.None },
				InputBlockMode = InputBlockMode.None,
			};
			_contextBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
			_contextBox.Children.BorderPadding = new Borders(0, 0, 0, 10);
			_contextBox.Children.WidgetPadding = new Vector2(10, 10);
			_contextBox.Children.ClipChildren = false;
			_contextBox.DockedChildren.ClipChildren = false;
			_contextBox.DockedChildren.CullChildren = false;
			AddChild(_contextBox);

			// Add undo/redo buttons.
			_undoBtn = new ImageButton(Garvetix.Gui.WidgetRules.Instance.UndoButton) {
				DockMode = DockMode.Center,
				ToolTips = {
					TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/UndoTip"),
					InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/NothingToUndo"),
				},
			};
			// The undo button starts with the disabled-icon shader; the InputActivated and
			// InputDeactivated handlers below swap it as RoleHistory changes what can be undone.
			_undoBtn.Clicked += OnUndoClicked;
			_undoBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
			_undoBtn.InputActivated += (a, b) => {
				_undoBtn.ImageSprite.Shader = null;
			};
			_undoBtn.InputDeactivated += (a, b) => {
				_undoBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
			};
			window.TitleBox.DockedChildren.Add(_undoBtn);
			_redoBtn = new ImageButton(Garvetix.Gui.WidgetRules.Instance.RedoButton) {
				DockMode = DockMode.Center,
				ToolTips = {
					TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/RedoTip"),
					InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/NothingToRedo"),
				},
			};
			_redoBtn.Clicked += OnRedoClicked;
			_redoBtn.InputActivated += (a, b) => {
				_redoBtn.ImageSprite.Shader = null;
			};
			_redoBtn.InputDeactivated += (a, b) => {
				_redoBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
			};
			window.TitleBox.DockedChildren.Add(_redoBtn);

			// Add the editing functions buttons.
			var functionsBox = new LayoutBox();
			// Holds the roster button; its width follows its content and only its left nine-slice
			// edge is drawn, as a separator.
			functionsBox.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.HollowWidget);
			functionsBox.DockMode = DockMode.Center;
			functionsBox.AutoSize.AutoWidthMode = AutoSizeMode.Content;
			functionsBox.NineSlice.Flags = NineSliceFlags.Left;
			functionsBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			functionsBox.Children.BorderPadding = new Borders(10);
			window.DockedChildren.Add(functionsBox);
			// Add the roster button.
			var rosterBtn = new ImageButton(Rules.RosterIcon) {
				TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/Roster"),
				ToolTips = { TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/RosterTip") },
				Width = 100,
				Hotkey = Inputs.Crew.Roster,
			};
			// The roster label is top-aligned in every button state, so the bottom of the button
			// is left for the crew count.
			rosterBtn.StateNormalTextRenderer.VAlignment = VAlignment.Top;
			rosterBtn.StateHighlightedTextRenderer.VAlignment = VAlignment.Top;
			rosterBtn.StatePressedTextRenderer.VAlignment = VAlignment.Top;
			rosterBtn.StateDisabledTextRenderer.VAlignment = VAlignment.Top;
			rosterBtn.StateNormalTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			rosterBtn.StateHighlightedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			rosterBtn.StatePressedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			rosterBtn.StateDisabledTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			rosterBtn.Clicked += OnRosterClicked;
			functionsBox.AddChild(rosterBtn);
			// Shares the normal text renderer's rect provider and copies its settings, then is
			// inserted just before it in the component list, so the count draws in the same area
			// but bottom-aligned at size 20.
			_rosterCount = new WidgetTextRenderer(rosterBtn.StateNormalTextRenderer.RectProvider);
			_rosterCount.CopySettingsFrom(rosterBtn.StateNormalTextRenderer);
			_rosterCount.FontSize = 20;
			_rosterCount.VAlignment = VAlignment.Bottom;
			_rosterCount.XmlFormatting = true;
			_rosterCount.Color = Garvetix.Gui.WidgetRules.Instance.GoodTextColor;
			_rosterCount.Padding = new Borders(3);
			rosterBtn.Components.Insert(rosterBtn.Components.IndexOf(rosterBtn.StateNormalTextRenderer), _rosterCount);

			// Add the tools window box.
			var toolsBox = new LayoutBox();
			// Tool column holding the select-crew, target and mirror buttons, laid out by a
			// top-to-bottom tile algorithm.
			toolsBox.CopySettingsFrom(Garvetix.Gui.WidgetRules.Instance.HollowWidget);
			toolsBox.DockMode = DockMode.Center;
			toolsBox.AutoSize.AutoWidthMode = AutoSizeMode.Content;
			toolsBox.NineSlice.Flags = NineSliceFlags.Left;
			toolsBox.Children.LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopToBottom, false, 2);
			toolsBox.Children.BorderPadding = new Borders(10);
			toolsBox.Children.WidgetPadding = new Vector2(10, 10);
			window.DockedChildren.Add(toolsBox);
			_selectCrewBtn = new ImageListItem(Rules.SelectCrewIcon, Garvetix.Gui.WidgetRules.Instance.ToolButton) {
				Size = new Vector2(50, 50),
				ToolTips = { TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/SelectCrewTip") },
				Hotkey = Inputs.Resources.GrabTool,
			};
			// Deselect is allowed and happens on deactivation, so the crew selection tool drops
			// out of the shared selection manager when the toolbox closes.
			_selectCrewBtn.SelectionController.EnableDeselect = true;
			_selectCrewBtn.SelectionController.DeselectWhenDeactivated = true;
			_selectCrewBtn.SelfInputActivated += (a, b) => {
				_selectCrewBtn.ImageSprite.Shader = null;
			};
			_selectCrewBtn.SelfInputDeactivated += (a, b) => {
				_selectCrewBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;
			};
			toolsBox.AddChild(_selectCrewBtn);
			// Joining gameGui.StateSelectionManager makes this button mutually exclusive with the
			// other state buttons, including the target tool and each role button.
			_selectCrewBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			gameGui.SelectionStates.Add(_selectCrewBtn, _selectCrewState = new SelectCrewState(game));

			var bulkRemoveBtn = new StaticWidget {
				NineSlice = { Flags = NineSliceFlags.None },
				Size = new Vector2(50, 50),
			};
			toolsBox.AddChild(bulkRemoveBtn);

			// Registered with a TargetSquadsState that receives this toolbox; its icon switches
			// between the on and off sprites as it is selected and deselected.
			_targetToolBtn = new ToggledImageButton(Rules.TargetToolOffIcon, Garvetix.Gui.WidgetRules.Instance.SwitchButton) {
				Size = new Vector2(50, 50),
				ToolTips = { TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/TargetToolTip") },
				Hotkey = Inputs.Crew.TargetTool,
			};
			_targetToolBtn.SelectionController.EnableDeselect = true;
			toolsBox.AddChild(_targetToolBtn);
			_targetToolBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_targetToolBtn.Selected += (a, b) => {
				_targetToolBtn.ImageSprite.CopySpriteFrom(Rules.TargetToolOnIcon);
			};
			_targetToolBtn.Deselected += (a, b) => {
				_targetToolBtn.ImageSprite.CopySpriteFrom(Rules.TargetToolOffIcon);
			};
			gameGui.SelectionStates.Add(_targetToolBtn, new TargetSquadsState(game, this));

			AddMirrorModeButton(toolsBox);

			// Tiles role buttons in wrapping rows; the vertical bar shows only on overflow. The
			// step 122 is one row: 112 (role button height) + 10 (widget padding). The wheel uses
			// the same step with the sign flipped.
			_rolesBox = new ScrollBox {
				NineSlice = { Flags = NineSliceFlags.None },
				AnchorRect = AnchorPresets.Fill,
				Children = {
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
					BorderPadding = new Borders(10),
					WidgetPadding = new Vector2(10, 10),
				},
				ScrollBarController = {
					ShowHorizontal = ScrollBarShowMode.Unconditional,
					ShowVertical = ScrollBarShowMode.TargetOverflowing,
				},
				VerticalScrollBar = {
					IncrementAmount = 122,
					PageSize = 122,
				},
				ScrollWheelController = { IncrementAmount = -122 },
			};
			// Accepts drops only from RoleButton sources; OnRoleMoved handles them, and the
			// drag-line renderer is switched on only while this target is in the ActiveByDrop
			// state.
			var dropTarget = new WidgetDragAndDropTarget();
			dropTarget.DropCondition = (source, _) => source is RoleButton;
			dropTarget.ReceivedDrop += OnRoleMoved;
			_rolesBox.Components.Add(dropTarget);
			var roleBurstRenderer = new WidgetDelegatedRenderer(OnRenderDragLine, _rolesBox);
			_rolesBox.ComponentToggles[roleBurstRenderer] = new DragAndDropStateToggle(dropTarget, DragAndDropState.ActiveByDrop);
			_rolesBox.Components.Add(roleBurstRenderer);
			window.AddChild(_rolesBox);
			// Same 96x112 size as a role button. UpdateRoles inserts role buttons at indices 0 to
			// n-1, so this button, added first, always stays last in the roles box.
			_addRoleBtn = new Button(Garvetix.Gui.WidgetRules.Instance.FlatButton) {
				Size = new Vector2(96, 112),
				TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRole"),
				ToolTips = {
					TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRoleTip"),
					InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip"),
				},
			};
			// The large "+" shares the label's rect and is inserted before the normal text
			// renderer, centred while the label stays at the bottom.
			var plusText = new WidgetTextRenderer(_addRoleBtn.StateNormalTextRenderer.RectProvider);
			plusText.CopySettingsFrom(_addRoleBtn.StateNormalTextRenderer);
			plusText.Text = "+";
			plusText.FontSize = 48;
			plusText.HAlignment = HAlignment.Center;
			plusText.VAlignment = VAlignment.Center;
			_addRoleBtn.StateNormalTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			_addRoleBtn.StateNormalTextRenderer.FontSize = 12;
			_addRoleBtn.StateNormalTextRenderer.HAlignment = HAlignment.Center;
			_addRoleBtn.StateNormalTextRenderer.VAlignment = VAlignment.Bottom;
			_addRoleBtn.StateNormalTextRenderer.OversizeMode = OversizeMode.ReduceFont;
			_addRoleBtn.StateNormalTextRenderer.Padding = new Borders(3);
			_addRoleBtn.StateHighlightedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			_addRoleBtn.StateHighlightedTextRenderer.FontSize = 12;
			_addRoleBtn.StateHighlightedTextRenderer.HAlignment = HAlignment.Center;
			_addRoleBtn.StateHighlightedTextRenderer.VAlignment = VAlignment.Bottom;
			_addRoleBtn.StateHighlightedTextRenderer.OversizeMode = OversizeMode.ReduceFont;
			_addRoleBtn.StateHighlightedTextRenderer.Padding = new Borders(3);
			_addRoleBtn.StatePressedTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			_addRoleBtn.StatePressedTextRenderer.FontSize = 12;
			_addRoleBtn.StatePressedTextRenderer.HAlignment = HAlignment.Center;
			_addRoleBtn.StatePressedTextRenderer.VAlignment = VAlignment.Bottom;
			_addRoleBtn.StatePressedTextRenderer.OversizeMode = OversizeMode.ReduceFont;
			_addRoleBtn.StatePressedTextRenderer.Padding = new Borders(3);
			_addRoleBtn.StateDisabledTextRenderer.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			_addRoleBtn.StateDisabledTextRenderer.FontSize = 12;
			_addRoleBtn.StateDisabledTextRenderer.HAlignment = HAlignment.Center;
			_addRoleBtn.StateDisabledTextRenderer.VAlignment = VAlignment.Bottom;
			_addRoleBtn.StateDisabledTextRenderer.OversizeMode = OversizeMode.ReduceFont;
			_addRoleBtn.StateDisabledTextRenderer.Padding = new Borders(3);
			_addRoleBtn.Components.Insert(_addRoleBtn.Components.IndexOf(_addRoleBtn.StateNormalTextRenderer), plusText);
			_addRoleBtn.Clicked += OnAddRoleClicked;
			Garvetix.Gui.WidgetRules.AddWidgetLocationTweens(_addRoleBtn, 0.2f);
			_rolesBox.AddChild(_addRoleBtn);

			// Add the options menu button.
			var optionsMenu = new MenuCategory(Garvetix.Gui.WidgetRules.Instance.HamburgerMenuUp);
			// The MenuBox.Activated handlers below run each time the menu opens, re-evaluating
			// which items are visible and enabled against the current ship.
			window.TitleBox.DockedChildren.Add(optionsMenu);
			var saveItem = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("Hud/SaveShip"), onClick: OnSaveClicked);
			saveItem.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Hud/SaveShipTip");
			var loadRolesMenu = optionsMenu.AddSubCategory(Garvetix.Localization.Strings.KeyString("CrewBox/LoadRoles"));
			loadRolesMenu.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/LoadRolesTip");
			loadRolesMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), onClick: OnLoadAddClicked);
			loadRolesMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), onClick: OnLoadReplaceClicked);
			optionsMenu.AddSeparator();
			var addCrew = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/AddCrew"), onClick: OnAddCrewClicked);
			optionsMenu.MenuBox.Activated += (a, b) => {
				// Add-crew is visible only when the sim mode allows adding crew to this ship, and
				// enabled only with spare crew capacity and a legal construction.
				addCrew.SelfActive = _ship != null && Sim.Mode.AllowAddCrew(_ship, false);
				if (addCrew.SelfActive)
					addCrew.SelfInputActive = _ship.Crew.RemainingCrewCapacity > 0 && _ship.IsConstructionLegal;
			};
			var removeSelected = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/RemoveSelected"), onClick: OnRemoveSelectedClicked);
			optionsMenu.MenuBox.Activated += (a, b) => {
				// Remove-selected is visible only when the mode allows removing crew, and enabled
				// only when crew are selected and construction is legal.
				removeSelected.SelfActive = _ship != null && Sim.Mode.AllowRemoveCrew(_ship, false, out _);
				if (removeSelected.SelfActive)
					removeSelected.SelfInputActive = _selectCrewState.SelectedCrew.Count > 0 && _ship.IsConstructionLegal;
			};
			var transferCrew = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("ResourcesBox/TransferCrewOrResources"), onClick: OnTransferCrewClicked);
			transferCrew.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("ResourcesBox/TransferCrewOrResourcesTip");
			optionsMenu.MenuBox.Activated += (a, b) => {
				transferCrew.SelfInputActive = CrewAndResourceTransferWindow.HasValidShips(Sim);
			};
			optionsMenu.AddSeparator();
			optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/CopyRoles"), onClick: OnCopyRolesClicked);
			_pasteRoles = optionsMenu.AddSubCategory(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRoles"));
			_pasteRoles.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), onClick: OnPasteRolesAddClicked);
			_pasteRoles.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), onClick: OnPasteRolesReplaceClicked);
			optionsMenu.AddSeparator();
			var saveDefaults = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/SaveDefaultRoles"), onClick: OnSaveDefaultRolesClicked);
			saveDefaults.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/SaveDefaultRolesTip");
			_loadDefaultRoles = optionsMenu.AddSubCategory(Garvetix.Localization.Strings.KeyString("CrewBox/LoadDefaultRoles"));
			_loadDefaultRoles.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesAdd"), onClick: OnLoadDefaultRolesAddClicked);
			_loadDefaultRoles.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRolesReplace"), onClick: OnLoadDefaultRolesReplaceClicked);
			optionsMenu.AddSeparator();
			// Each checkbox writes straight to Settings when toggled. Keying ComponentToggles by
			// the item itself ties its activity to the select-crew button's selection state.
			var showPaths = optionsMenu.AddToggleItem(ToggleButton.Style.Checkbox, Garvetix.Localization.Strings.KeyString("CrewBox/ShowCrewPaths"), Settings.ShowCrewPaths);
			showPaths.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/ShowCrewPathsTip");
			showPaths.SelectionChanged += (a, b) => {
				Settings.ShowCrewPaths = showPaths.IsSelected;
			};
			showPaths.ComponentToggles[showPaths] = new SelectionStateToggle(_selectCrewBtn.SelectionController);
			var showHomes = optionsMenu.AddToggleItem(ToggleButton.Style.Checkbox, Garvetix.Localization.Strings.KeyString("CrewBox/ShowCrewHomes"), Settings.ShowCrewHomes);
			showHomes.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/ShowCrewHomesTip");
			showHomes.SelectionChanged += (a, b) => {
				Settings.ShowCrewHomes = showHomes.IsSelected;
			};
			showHomes.ComponentToggles[showHomes] = new SelectionStateToggle(_selectCrewBtn.SelectionController);
			var showUnselectedCrewAssignment = optionsMenu.AddToggleItem(ToggleButton.Style.Checkbox, Garvetix.Localization.Strings.KeyString("CrewBox/ShowUnselectedCrewAssignment"), Settings.ShowUnselectedCrewAssignment);
			showUnselectedCrewAssignment.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/ShowUnselectedCrewAssignmentTip");
			showUnselectedCrewAssignment.SelectionChanged += (a, b) => {
				Settings.ShowUnselectedCrewAssignment = showUnselectedCrewAssignment.IsSelected;
			};
			// This checkbox and the clear-targets item are toggled by the target tool's selection
			// state instead.
			showUnselectedCrewAssignment.ComponentToggles[showUnselectedCrewAssignment] = new SelectionStateToggle(_targetToolBtn.SelectionController);
			var clearTargets = optionsMenu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/ClearAllSquadTargets"), onClick: OnClearSquadTargetsClicked);
			clearTargets.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/ClearAllSquadTargetsTip");
			clearTargets.ComponentToggles[clearTargets] = new SelectionStateToggle(_targetToolBtn.SelectionController);

			// Each adjuster reads the ship through a lambda, so it follows _ship without being
			// rebuilt; it covers the whole GUI root and starts hidden until OnUpdatingUIState
			// shows it.
			_centerlineX = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildX, () => _ship) {
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false,
			};
			gameGui.RootWidget.AddChild(_centerlineX);
			_centerlineY = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildY, () => _ship) {
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false,
			};
			gameGui.RootWidget.AddChild(_centerlineY);
			_centerlineNESW = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNESW, () => _ship) {
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false,
			};
			gameGui.RootWidget.AddChild(_centerlineNESW);
			_centerlineNWSE = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNWSE, () => _ship) {
				PercentileRect = new Rect(0, 0, 100, 100),
				SelfActive = false,
			};
			gameGui.RootWidget.AddChild(_centerlineNWSE);

			Garvetix.Gui.WidgetRules.AddBlur(window);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			RenderingActivated += OnRenderingActivated;
			RenderingDeactivated += OnRenderingDeactivated;
			// OnUpdatingUIState runs before input only while the toolbox is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
		}

		/// <summary>
		/// Moves the bottom of the given rect up to the window's top edge, so the usable view
		/// excludes the area covered by the window.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
		{
			viewRect.Bottom = PrimaryWidget.ScreenRect.Top;
		}

		/// <summary>
		/// Static, so it works for any pair of ships. It copies the prototype's roles into
		/// intoShip, either appending or replacing, using the same steps as every other role edit
		/// here: record in RoleHistory for undo, send the update to the net manager, then mark the
		/// ship as having unsaved changes.
		/// </summary>
		public static void LoadRolesFromShip(Ship prototype, Ship intoShip, bool replaceExisting)
		{
			using var rui = RoleUpdateInfo.Alloc(intoShip);
			rui.AddRoles(prototype.Roles, App.Rand, replaceExisting);
			intoShip.RoleHistory.RegisterUpdate(rui);
			intoShip.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
			intoShip.Metadata.HasUnsavedChanges = true;
		}

		/// <summary>
		/// MemberNotNull tells nullable analysis that the constructor's call to this helper assigns
		/// _mirrorBtn.
		/// </summary>
		[MemberNotNull(nameof(_mirrorBtn))]
		private void AddMirrorModeButton(LayoutBox box)
		{
			_mirrorBtn = new ToggledImageButton(Rules.MirrorOffSprite, Garvetix.Gui.WidgetRules.Instance.SwitchButton) {
				Size = new Vector2(50, 50),
				ToolTips = { TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/MirrorToggleTip") },
				Hotkey = Inputs.Design.ToggleMirrorMode,
			};
			_mirrorBtn.SelectionController.EnableSelect = true;
			_mirrorBtn.SelectionController.EnableDeselect = true;
			box.AddChild(_mirrorBtn);

			_mirrorBtn.SelfInputActivated += (a,b) => _mirrorBtn.ImageSprite.Shader = null;
			_mirrorBtn.SelfInputDeactivated += (a,b) => _mirrorBtn.ImageSprite.Shader = Garvetix.Gui.WidgetRules.Instance.DisabledIconShader;

			// On activation the selection is reloaded from the ship's BuildMirrorEnabled, and is
			// false with no ship; the Selected and Deselected handlers write the state back to the
			// metadata and swap the sprite.
			_mirrorBtn.Activated += (a,b) => _mirrorBtn.IsSelected = _ship?.Metadata.BuildMirrorEnabled == true;

			_mirrorBtn.Selected += (a, b) => {
				if (_ship != null)
					_ship.Metadata.BuildMirrorEnabled = true;
				_mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
			};
			_mirrorBtn.Deselected += (a,b) => {
				if (_ship != null)
					_ship.Metadata.BuildMirrorEnabled = false;
				_mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
			};

			// Alt-click opens a context menu with one radio item per MirrorAxis value. They share
			// a fresh SelectionManager, so only one is selected; the ship's current axis starts
			// selected, and picking one writes it to metadata.
			_mirrorBtn.ConfigureAltClick(Inputs.General.UIAltClick, (_,_) => {
				var menu = new ContextMenu();
				var selectionManager = new SelectionManager();
				foreach (MirrorAxis axis in Enum.GetValues<MirrorAxis>())
				{
					var different = menu.AddToggleItem(ToggleButton.Style.RadioButton, Garvetix.Localization.Strings.KeyString($"MirrorAxis/{axis}"));
					different.SelectionController.SelectionManager = selectionManager;
					different.IsSelected = _ship?.Metadata.BuildMirrorAxis == axis;
					different.Selected += (_, _) => {
						if (_ship != null)
							_ship.Metadata.BuildMirrorAxis = axis;
					};
				}
				menu.AddSeparator();
				var reset = menu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/ResetMirrorLines"));
				reset.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/ResetMirrorLinesTip");
				// Reset is enabled only when at least one centerline override is set; clicking it
				// clears all four to null.
				reset.SelfInputActive = _ship != null && (_ship.Metadata.BuildCenterlineX != null
				                                          || _ship.Metadata.BuildCenterlineY != null
				                                          || _ship.Metadata.BuildCenterlineNESW != null
				                                          || _ship.Metadata.BuildCenterlineNWSE != null);
				reset.Clicked += (_, _) => {
					if (_ship != null)
					{
						_ship.Metadata.BuildCenterlineX = null;
						_ship.Metadata.BuildCenterlineY = null;
						_ship.Metadata.BuildCenterlineNESW = null;
						_ship.Metadata.BuildCenterlineNWSE = null;
					}
				};
				menu.ShowNear(Root, _mirrorBtn.ScreenRect);
			}, Garvetix.Gui.WidgetRules.Instance.RightClickCursor);

		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// Close if a different ship is now selected.
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship)
			{
				// OnCloseClicked is reused with null arguments; it only deactivates, and
				// OnSelfDeactivated does the cleanup.
				OnCloseClicked(null, null);
				return;
			}

			// Don't display roles if no longer able to construct.
			if (!_ship.Commands.IsCommandableByLocalPlayer || (!_ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && !_ship.IsConstructionLegal))
			{
				// The toolbox closes when the local player cannot command the ship, or when it can
				// neither run crew commands nor build legally.
				OnCloseClicked(null, null);
				return;
			}

			// Always have a tool selected.
			if (Game.Gui.StateSelectionManager.SelectedCount == 0)
				_selectCrewBtn.IsSelected = true;

			// Enable/disable the undo/redo buttons.
			_undoBtn.SelfActive = true;
			// Undo and redo hotkeys act only while the matching button is input-enabled, that is,
			// only when the history has a step to apply.
			_undoBtn.SelfInputActive = _ship.RoleHistory.HasUndo;
			if (_undoBtn.SelfInputActive &&
			    Inputs.Design.Undo.WasPressed)
				OnUndoClicked(null, null);
			_redoBtn.SelfActive = true;
			_redoBtn.SelfInputActive = _ship.RoleHistory.HasRedo;
			if (_redoBtn.SelfInputActive &&
			    Inputs.Design.Redo.WasPressed)
				OnRedoClicked(null, null);

			// Enable/disable other toolbox tools.
			_pasteRoles.SelfInputActive = CopiedRoles.Count > 0;
			// A null DefaultRoles makes the lifted comparison false, so the submenu is disabled.
			_loadDefaultRoles.SelfInputActive = Settings.DefaultRoles?.Count > 0;
			// For example, 12 assigned with capacity 10 shows "12" over a small gray "/10" and
			// uses BadTextColor, because 12 > 10.
			_rosterCount.Text = $"{_ship.Crew.Assigned.Count}\n<gray><s12>/{_ship.Crew.TotalCrewCapacity}</s12></gray>";
			_rosterCount.Color = (_ship.Crew.Assigned.Count <= _ship.Crew.TotalCrewCapacity)
				                     ? Garvetix.Gui.WidgetRules.Instance.GoodTextColor
				                     : Garvetix.Gui.WidgetRules.Instance.BadTextColor;
			// Mirror mode applies only in SetCrewRoleState or TargetSquadsState. A centerline
			// shows when mirroring is enabled and the axis has its flag bit set, so an axis value
			// that combines flags shows several centerlines.
			var curState = Game.Gui.GetSelectionState(false);
			bool isMirrorModeValidHere = curState is SetCrewRoleState or TargetSquadsState;
			_mirrorBtn.SelfInputActive = isMirrorModeValidHere;
			_centerlineX.SelfActive = isMirrorModeValidHere && _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.Vertical) != 0;
			_centerlineY.SelfActive = isMirrorModeValidHere && _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.Horizontal) != 0;
			_centerlineNESW.SelfActive = isMirrorModeValidHere && _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNESW) != 0;
			_centerlineNWSE.SelfActive = isMirrorModeValidHere && _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNWSE) != 0;

			// While the target tool is selected, crew selection and role buttons take no input and
			// the add-role button is hidden.
			_selectCrewBtn.SelfInputActive = !_targetToolBtn.IsSelected;
			_addRoleBtn.SelfActive = !_targetToolBtn.IsSelected;
			foreach (var roleBtn in _roleButtons.Values)
				roleBtn.SelfInputActive = !_targetToolBtn.IsSelected;

			// Update the role chain function buttons.
			using var selectedFunctions = TempList<Widget>.Alloc();
			if (Game.Gui.GetSelectionState(false) is BaseCrewState crewState)
				crewState.GetContextButtons(selectedFunctions);
			using var functionEnumerator = selectedFunctions.GetEnumerator();
			var selFunc = functionEnumerator.MoveNext() ? functionEnumerator.Current : null;
			// Merges in place: a child that equals the next wanted widget is kept, and any other
			// child is removed, with --i making up for the shift. Children [A,B,C] against wanted
			// [A,C,D] keep A, drop B, keep C, then D is appended below.
			for (int i = 0; i < _contextBox.Children.Count; i++)
			{
				var curFunc = _contextBox.Children[i];
				if (curFunc == selFunc)
				{
					selFunc = functionEnumerator.MoveNext() ? functionEnumerator.Current : null;
					continue;
				}

				Game.Gui.IndicatorBlockers.Remove(curFunc);
				_contextBox.Children.RemoveAt(i);
				--i;
			}
			// Appends the wanted widgets that matched no existing child, keeping IndicatorBlockers
			// in step with the box.
			while (selFunc != null)
			{
				_contextBox.AddChild(selFunc);
				Game.Gui.IndicatorBlockers.Add(selFunc);
				selFunc = functionEnumerator.MoveNext() ? functionEnumerator.Current : null;
			}

			UpdateRoles();
		}

		private void UpdateRoles()
		{
			// Enable/disable the "Add Role" button.
			_addRoleBtn.SelfInputActive = _ship.Roles.Count < 50;

			// The 50-role cap here matches the limit that RoleButton's menu checks for insert and
			// duplicate.
			using (var dirty = TempList<Role>.Alloc())
			{
				// Find all dirtied role buttons.
				foreach (var role in _roleButtons.Keys)
				{
					// A button is stale when its Role object is no longer the one the ship holds
					// for that ID, such as after deletion or replacement; stale roles are gathered
					// first because the dictionary cannot change while its keys are enumerated.
					if (_ship.Roles.GetRoleByID(role.ID) != role)
						dirty.Add(role);
				}
				// Clean up dirtied role buttons.
				foreach (var role in dirty)
				{
					// The button is dropped from the map at once, but it leaves the roles box only
					// after its rendering deactivates, so its fade-out tween can play.
					var rb = _roleButtons[role];
					_roleButtons.Remove(role);
					rb.SelfRenderingDeactivated += (_, _) =>
						_rolesBox.Children.Remove(rb);
					rb.SelfActive = false;
				}

				// Count up the crew.
				using (var roleCounts = TempDictionary<Role, int>.Alloc())
				{
					// Tallies assigned crew per Role; crew with no role are not counted.
					for (int i = 0; i < _ship.Crew.Assigned.Count; ++i)
					{
						var role = _ship.Crew.Assigned[i].Role;
						if (role != null)
							roleCounts.AddCount(role, 1);
					}

					// Make sure we have all role buttons we need.
					for (int i = 0; i < _ship.Roles.Count; ++i)
					{
						var role = _ship.Roles[i];
						var crewCount = roleCounts.GetCount(role);
						if (_roleButtons.TryGetValue(role, out var rb))
						{
							// Update existing role button.
							rb.Update(crewCount);
							// Existing buttons are refreshed and moved to the role's index, so the
							// button order follows the ship's role order.
							_rolesBox.Children.MoveChild(rb, i);
							continue;
						}

						// Make new role button.
						rb = new RoleButton(this, role, crewCount);
						// New buttons are inserted at the role's index and registered in the map.
						_rolesBox.Children.Insert(i, rb);
						_roleButtons.Add(role, rb);
					}
				}
			}
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();

			// Make sure that we have somewhere to edit the roles.
			if (_ship == null)
			{
				// With no single selected ship there is nothing to edit, so the toolbox
				// deactivates itself straight away.
				SelfActive = false;
				return;
			}

			Game.Gui.ShipGui.OverrideShowShipInteriors = true;

			// Set ship tools.
			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

			// Focus the ship.
			_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null
				                       ? Direction.Zero
				                       : Sim.Camera.ViewController.FRTargetRotation;
			// When a frame of rotation already exists, the rotation to restore is saved as
			// Direction.Zero. Target zoom is then pinned to the current zoom so an earlier zoom in
			// progress stops.
			_prevCameraTargetZoom = Sim.Camera.ViewController.FRTargetZoomScale;
			Sim.Camera.ViewController.FRTargetZoomScale = Sim.Camera.ViewController.FRZoomScale;
			// Deferred to just before drawing; if the toolbox closed in the meantime, _ship is
			// null and nothing happens.
			Root.AddOneTimePreDrawCallback(a => {
				if (_ship == null)
					return;

				// Zoom the camera in to fit the ship.
				float fitZoom = _ship.GetWorldBoundingRadius(1) * 2;
				bool didZoom = Sim.Camera.ViewController.ZoomInToFit(new Vector2(fitZoom, fitZoom));
				// The camera refocuses if it zoomed, or if it sits outside the ship's bounding
				// circle.
				if (didZoom || !_ship.WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
					Sim.Camera.ViewController.FocusOn(_ship);
				Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship));
				// With CrewAutoRotate, the camera rotates with the ship and targets its flight
				// direction plus ninety degrees; otherwise the rotation frame is cleared.
				Sim.Camera.ViewController.SetFrameOfRotation(Settings.CrewAutoRotate
					                                             ? new UnbreakableFrameOfRotation(_ship)
					                                             : null, true, Settings.CrewAutoRotate);
				if (Settings.CrewAutoRotate)
					Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
			}, int.MaxValue);

			// Always show role overlay.
			Sim.Overlays.DimBackground = true;
			// Dimming and the ship grid stay on for the whole session and are switched off in
			// OnSelfDeactivated.
			Sim.Overlays.ShowShipGrid = true;

			_targetToolBtn.IsSelected = WasInTargetMode;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			// Saved before deselecting, since deselecting changes IsSelected.
			WasInTargetMode = _targetToolBtn.IsSelected;
			_targetToolBtn.IsSelected = false;

			// Setting null gives interior visibility back to the ship GUI's own setting.
			Game.Gui.ShipGui.OverrideShowShipInteriors = null;

			// Reset ship tools.
			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;

			// Reset camera.
			Sim.Camera.ViewController.SetFrameOfReference(
				Sim.Camera.ViewController.IsFocusedOn(_ship, true) ? _ship : null);
			// The frame of reference stays on the ship only if the camera is still focused on it.
			// Rotation is restored only with CrewAutoRotate, which is the case where activation
			// changed it.
			Sim.Camera.ViewController.SetFrameOfRotation(null, true, false);
			if (Settings.CrewAutoRotate)
				Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
			if (Settings.RestoreZoomOnToolboxExit)
			{
				Sim.Camera.ViewController.FRTargetZoomScale = _prevCameraTargetZoom;
				// Zoom-at-cursor is held off so the restored zoom is not pulled toward the mouse.
				Sim.Camera.ViewController.TempSuppressZoomAtCursor = true;
			}

			// Close roster.
			if (_rosterWindow != null)
				_rosterWindow.SelfActive = false;
			// The roster and every crew edit window for this game are closed with the toolbox.
			CrewEditWindow.CloseAll(Game);

			// Turn off mirror mode UI.
			_centerlineX.SelfActive = false;
			// The adjusters live under the GUI root, so they would stay visible if not hidden
			// here.
			_centerlineY.SelfActive = false;
			_centerlineNESW.SelfActive = false;
			_centerlineNWSE.SelfActive = false;

			// Turn off ship picker stuff.
			Sim.Overlays.DimBackground = false;
			Sim.Overlays.ShowShipGrid = false;
			// Cleared last because every step above still reads _ship.
			_ship = null;
		}

		/// <summary>
		/// The overlay is hooked for as long as the toolbox renders, which includes its fade-out
		/// after SelfActive goes false.
		/// </summary>
		private void OnRenderingActivated(object sender, EventArgs e)
		{
			Sim.Overlays.DrawingCustomOverlays += OnDrawOverlays;
			_firstActiveFrame = true;
		}
		private void OnRenderingDeactivated(object sender, EventArgs e)
		{
			Sim.Overlays.DrawingCustomOverlays -= OnDrawOverlays;
		}

		/// <summary>
		/// Marks each crew quarters in view with the crew icon on its background, in the ship's
		/// space: the icon takes the quarters' role colour, and the background pulses for the
		/// hovered role and is dim for the others. The last ship keeps its overlay while the toolbox
		/// fades out; the first frame after activation is skipped, as the overlay state is not up to
		/// date yet.
		/// </summary>
		private void OnDrawOverlays(object sender, EventArgs e)
		{
			// _overlayShip keeps the last edited ship so the overlay lasts through the fade-out; a
			// ship from a different sim is not drawn.
			if (_ship != null)
				_overlayShip = _ship;
			if (_overlayShip == null || _overlayShip.Sim != Sim)
				return;
			if (_firstActiveFrame)
			{
				_firstActiveFrame = false;
				return;
			}

			float interval = (float)Rules.SourceOverlayPulseInterval.Seconds;
			// A triangle wave from 0 to 1 and back. With interval 2 s at time 3.5 s, phase = 1.5 /
			// 2 = 0.75, so the weight is 1 - |1.5 - 1| = 0.5, halfway between Min and Max. An
			// interval of zero or less pins the weight to 0, which is Min.
			float phase = interval > 0 ? (float)(App.Clock.Time.Seconds % interval) / interval : 0f;
			Color pulsing = Color.Lerp(Rules.SourceOverlayPulsingColorRange.Min, Rules.SourceOverlayPulsingColorRange.Max, 1f - Mathx.Abs(phase * 2f - 1f));
			// The world view is mapped into ship space so it can be tested directly against part
			// rects, which are in ship space.
			RotRect viewRotRect = _overlayShip.TransformShapeFromWorld<RotRect>(Sim.WorldViewRect);
			using (App.Graphics.PushTransformMultiply(_overlayShip.WorldTransform))
			{
				foreach (CrewSource source in CrewSource.GetAllOnShip(_overlayShip))
				{
					Rect partRect = source.Part.Rect;
					if (!viewRotRect.IntersectsWith(partRect))
						continue;
					Role role = source.Role;
					// Only quarters of the hovered, non-null role pulse; quarters with no role
					// draw a white icon.
					Color background = role != null && role == HoveredRole ? pulsing : Rules.SourceOverlayDimColor;
					DrawOverlaySprite(Rules.CrewOverlayIconBackgroundSprite, partRect.Center, background);
					DrawOverlaySprite(Rules.CrewOverlayIcon, partRect.Center, role?.Color.Displayed ?? Color.White);
				}
			}

			// One tile of ship space, centred on the quarters.
			static void DrawOverlaySprite(ISprite sprite, Vector2 center, Color color)
			{
				// A missing sprite is skipped; otherwise it draws a 1x1 quad tinted by multiplying
				// the sprite's vertex colour.
				if (sprite == null)
					return;
				App.Graphics.SetToMaterial(sprite);
				App.Graphics.Draw(new Quad(Rect.CenteredOn(center, new Vector2(1f, 1f)), sprite.VertexColor * color, sprite.UVRect));
			}
		}

		private void OnCloseClicked(object sender, EventArgs e)
		{
			SelfActive = false;
		}

		private void OnUndoClicked(object sender, EventArgs e)
		{
			// Perform latest undo.
			if (_ship != null && _ship.RoleHistory.HasUndo)
			{
				// The step runs only if the latest undo reports it can apply; otherwise the click
				// does nothing.
				var ui = _ship.RoleHistory.LatestUndo;
				if (ui.CanApply())
					DoHistoryStep(ui, _ship.RoleHistory.PerformUndo);
			}
		}
		private void OnRedoClicked(object sender, EventArgs e)
		{
			// Perform latest redo.
			if (_ship != null && _ship.RoleHistory.HasRedo)
			{
				var ui = _ship.RoleHistory.LatestRedo;
				if (ui.CanApply())
					DoHistoryStep(ui, _ship.RoleHistory.PerformRedo);
			}
		}
		private void DoHistoryStep(RoleUpdateInfo rui, Action performStep)
		{
			// Holds a retain on rui while the step runs and while its target lists are read below;
			// the using releases it.
			using var _ = rui.Retain();
			performStep.Invoke();

			// After the step the target tool is selected if the step touched squad targets and
			// deselected otherwise, so the tool in use shows what changed.
			App.Audio.Play(Rules.SetCrewRoleSound);

			// Also toggle the target tool to make sure
			// we're showing the changes.
			_targetToolBtn.IsSelected = rui.SourceTargetAdds.Count > 0 || rui.SourceTargetRemoves.Count > 0;
		}

		private void OnSaveClicked(object sender, EventArgs e)
		{
			_ship?.ShowSaveDialog(true);
		}
		private void OnLoadAddClicked(object sender, EventArgs e)
		{
			OnLoadClicked(false);
		}
		private void OnLoadReplaceClicked(object sender, EventArgs e)
		{
			OnLoadClicked(true);
		}
		private async void OnLoadClicked(bool replaceExisting)
		{
			// After the dialog returns, the toolbox may have closed or moved to another sim, so a
			// null path, a null _ship or a foreign sim ends the load.
			string savePath = await ShipLibraryDialog.Show(ShipDialogMode.Load, null, 0, int.MaxValue);
			if (savePath == null || _ship?.Sim != Sim)
				return;

			// The loaded ship is only a source of roles and is disposed when the method ends.
			using var ship = Ship.TryLoad(savePath, true);
			if (ship == null)
				return;
			if (_ship != null)
				LoadRolesFromShip(ship, _ship, replaceExisting);
		}
		private void OnAddCrewClicked(object sender, EventArgs e)
		{
			if (_ship != null)
				App.Director.PushState(new HireCrewDialog(Game, _ship));
		}
		private void OnRemoveSelectedClicked(object sender, EventArgs e)
		{
			_selectCrewState.PromptToDeleteSelectedCrew();
		}
		private void OnTransferCrewClicked(object sender, EventArgs e)
		{
			if (_ship != null)
				CrewAndResourceTransferWindow.OpenWindow(Game, _ship, null, _selectCrewState);
		}
		private void OnCopyRolesClicked(object sender, EventArgs e)
		{
			if (_ship != null)
			{
				// Copying replaces the whole clipboard with clones of this ship's roles.
				CopiedRoles.Clear();
				foreach (var role in _ship.Roles)
					CopiedRoles.Add(role.Clone());
			}
		}
		private void OnPasteRolesAddClicked(object sender, EventArgs e)
		{
			if (_ship != null)
			{
				using var rui = RoleUpdateInfo.Alloc(_ship);
				rui.AddRoles(CopiedRoles, App.Rand);
				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
		}
		private void OnPasteRolesReplaceClicked(object sender, EventArgs e)
		{
			if (_ship != null)
			{
				using var rui = RoleUpdateInfo.Alloc(_ship);
				rui.AddRoles(CopiedRoles, App.Rand, true);
				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
		}
		/// <summary>
		/// Stores clones in a new list, so later edits to the ship do not change the saved
		/// defaults.
		/// </summary>
		private void OnSaveDefaultRolesClicked(object sender, EventArgs e)
		{
			if (_ship != null)
				Settings.DefaultRoles = new List<Role>(_ship.Roles.Select(r => r.Clone()));
		}
		private void OnLoadDefaultRolesAddClicked(object sender, EventArgs e)
		{
			if (_ship != null && Settings.DefaultRoles != null)
			{
				using var rui = RoleUpdateInfo.Alloc(_ship);
				rui.AddRoles(Settings.DefaultRoles, App.Rand);
				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
		}
		private void OnClearSquadTargetsClicked(object sender, EventArgs e)
		{
			if (_ship != null)
			{
				// Queues one removal for every source and target pair in the ship's metadata, then
				// records and sends it like other edits, followed by the removal sound.
				using var rui = RoleUpdateInfo.Alloc(_ship);

				foreach (var (source, target) in _ship.Metadata.CrewSourceTargets)
					rui.SourceTargetRemoves.Add(new(new(source, _ship.Rules), new PartInfo(target, _ship.Rules)));

				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));

				App.Audio.Play(Rules.RemoveSquadTargetSound, AudioGroups.Interface, false);
			}
		}
		private void OnLoadDefaultRolesReplaceClicked(object sender, EventArgs e)
		{
			if (_ship != null && Settings.DefaultRoles != null)
			{
				using var rui = RoleUpdateInfo.Alloc(_ship);
				rui.AddRoles(Settings.DefaultRoles, App.Rand, true);
				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
		}
		private void OnAddRoleClicked(object sender, EventArgs e)
		{
			if (_ship == null)
				return;
			using var rui = RoleUpdateInfo.Alloc(_ship);
			// The new role gets the localized default name and the rules' new-role colour.
			rui.AddRole(Strings.GetText("Roles/NewRoleName"), GameApp.Rules.Roles.NewRoleColor, App.Rand);
			_ship.RoleHistory.RegisterUpdate(rui);
			var mpRoleInput = new MPUpdateRoleInput(rui);
			// Runs once the network applies the update. It returns if the toolbox closed or now
			// edits another ship, then rebuilds the buttons so the lookup below finds one.
			mpRoleInput.RolesUpdated += (s2, e2) => {
				var mpi = (MPUpdateRoleInput)s2;
				// Make sure that this is the same ship acted on still.
				if (!IsActive || _ship != mpi.UpdateInfo.Ship)
					return;

				UpdateRoles();

				// Select the role name for editing because why not?
				var role = _ship.Roles.GetRoleByID(mpi.UpdateInfo.RolesToAdd[0].Role.ID);
				if (role != null)
					_roleButtons[role].OpenRoleEditor();
			};
			Game.NetManager.EnqueueInput(mpRoleInput);
			_ship.Metadata.HasUnsavedChanges = true;
		}
		private void OnRosterClicked(object sender, EventArgs e)
		{
			if (_rosterWindow == null)
			{
				_rosterWindow = new RosterWindow(Game, _selectCrewState);
				Game.Gui.RootWidget.AddChild(_rosterWindow);
			} else
				_rosterWindow.SelfActive = !_rosterWindow.SelfActive;
		}

		private void OnRenderDragLine(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			// The line is drawn half the widget padding left of the target widget; with padding 10
			// it is 5 units left of that widget's left edge.
			int dragIndex = GetRoleDragIndex();
			var otherWidget = _rolesBox.Children[dragIndex];
			var otherRect = otherWidget.ScreenRect;
			float x = otherRect.Left - _rolesBox.Children.WidgetPadding.X / 2;
			float topY = otherRect.Top;
			float bottomY = otherRect.Bottom;
			Rules.RoleDragLine.Draw(
				new Vector2(x, topY),
				new Vector2(x, bottomY),
				Color.White, 1.0f, 0.0f, true, true, true);
		}

		private void OnRoleMoved(object sender, DragAndDropEventArgs e)
		{
			if (_ship == null)
				return;

			// e.Data is the Role given to this button's WidgetDragAndDropSource.
			var role = (Role)e.Data;
			int prevIdx = _ship.Roles.IndexOf(role);

			// With roles [A,B,C,D], dragging A (index 0) to before D gives index 3, which drops to
			// 2 after the adjustment below, so the result is [B,C,A,D]. Dropping on the add
			// button's slot, index 4, gives 3, which moves A to the end.
			int idx = GetRoleDragIndex();

			// Adjust the insert index because the moved role
			// no longer occupies its previous slot.
			if (idx > prevIdx)
				idx--;

			// Dropping a role on its own slot, or just after it, gives idx equal to prevIdx, so
			// nothing is recorded.
			if (idx != prevIdx)
			{
				using var rui = RoleUpdateInfo.Alloc(_ship);
				rui.MoveRole(role, idx);
				_ship.RoleHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
		}

		/// <summary>
		/// True when the info asks for all quarters, when no role is hovered, or when this role is
		/// the hovered one.
		/// </summary>
		private bool IsRoleToBeHighlighted(Role role, ref RoleHighlightInfo info)
		{
			if (info.highlightAllQuarters)
				return true;

			if (HoveredRole == null || HoveredRole == role)
				return true;

			return false;
		}

		private int GetRoleDragIndex()
		{
			// Find nearest widget.
			float minDist = float.MaxValue;
			// The add-role button is always a child of the roles box, so the loop finds at least
			// one widget.
			Widget nearestWidget = null;
			int nearestWidgetIdx = -1;
			for (int i = 0; i < _rolesBox.Children.Count; ++i)
			{
				var testWidget = _rolesBox.Children[i];
				float testDist = testWidget.ScreenRect.DistanceTo(Root.UIMouseLocation);
				if (testDist < minDist)
				{
					minDist = testDist;
					nearestWidget = testWidget;
					nearestWidgetIdx = i;
				}
			}
			var nearestRect = nearestWidget.ScreenRect;
			// The left half of the nearest widget means before it and the right half means after
			// it, clamped to the last child. With three roles plus the add button, the right half
			// of role 2 gives 3, and the right half of the add button gives min(4, 3) = 3.
			if (Root.UIMouseLocation.X < nearestRect.Center.X)
				return nearestWidgetIdx;
			return Mathx.Min(nearestWidgetIdx + 1, _rolesBox.Children.Count - 1);
		}


		/// <summary>
		/// A 96x112 tile for one role, showing its name, colour and crew count; it carries a
		/// hamburger menu of role edits, acts as a drag source for reordering, and is a selectable
		/// state button that activates SetCrewRoleState.
		/// </summary>
		class RoleButton : SimpleBox
		{
			private readonly CrewToolbox _toolbox;
			private readonly ImageListItem _btn;
			private readonly Label _crewCount;
			private readonly Image _dragWidget;
			private RoleEditWindow _editWindow;

			public Role Role { get; }

			public RoleButton(CrewToolbox toolbox, Role role, int crewCount)
			{
				if (role == null)
					throw new ArgumentNullException(nameof(role));

				_toolbox = toolbox;
				Role = role;

				Size = new Vector2(96, 112);
				NineSlice.Flags = NineSliceFlags.None;
				ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/RoleTip");


				// Crew count label in the top-right corner, inset 5 to 7 units from the edges.
				_crewCount = new Label {
					AnchorRect = AnchorPresets.Fill,
					Rect = Rect.FromEdges(5, 5, -7, -5),
					TextRenderer = {
						HAlignment = HAlignment.Right,
						VAlignment = VAlignment.Top,
						Color = Garvetix.Gui.WidgetRules.Instance.GoodTextColor,
						FontSize = 12,
					},
				};
				AddChild(_crewCount);

				// The image takes the role's colour in Update; every state uses the same
				// bottom-centred name text with font reduction.
				_btn = new ImageListItem(GameApp.Rules.Game.GameGui.Crew.RoleSprite, Garvetix.Gui.WidgetRules.Instance.ToolButton) {
					StateNormalNineSlice = { Flags = NineSliceFlags.All },
					StateHighlightedNineSlice = { Flags = NineSliceFlags.All },
					StatePressedNineSlice = { Flags = NineSliceFlags.All },
					StateDisabledNineSlice = { Flags = NineSliceFlags.All },
					SelectedNineSlice = { Flags = NineSliceFlags.All },
					PercentileRect = new Rect(0, 0, 100, 100),
					StateNormalTextRenderer = {
						Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont,
						FontSize = 12,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						OversizeMode = OversizeMode.ReduceFont,
					},
					StateHighlightedTextRenderer = {
						Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont,
						FontSize = 12,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						OversizeMode = OversizeMode.ReduceFont,
					},
					StatePressedTextRenderer = {
						Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont,
						FontSize = 12,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						OversizeMode = OversizeMode.ReduceFont,
					},
					StateDisabledTextRenderer = {
						Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont,
						FontSize = 12,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						OversizeMode = OversizeMode.ReduceFont,
					},
					SelectedTextRenderer = {
						Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont,
						FontSize = 12,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						OversizeMode = OversizeMode.ReduceFont
					},
					ImageSprite = { ScaleMode = SpriteScaleMode.FitCenter },
				};
				// Deselect is allowed and happens on deactivation, so a hidden or fading role
				// button releases the shared selection.
				_btn.SelectionController.EnableDeselect = true;
				_btn.SelectionController.DeselectWhenDeactivated = true;
				AddChild(_btn);

				// Add the function menu.
				var menu = new MenuCategory(Garvetix.Gui.WidgetRules.Instance.HamburgerFlatButtonUp) {
					Location = new Vector2(5, 5),
					MenuBoxRectController = { SourceCorner = Corner.TopLeft, TargetCorner = Corner.BottomLeft },
				};
				// The tooltip is toggled by the menu box's self-active state, and the menu by this
				// button's input-active state, so disabling the button in target mode also
				// disables its menu.
				ComponentToggles[ToolTips] = new SelfActiveStateToggle(menu.MenuBox, false);
				ComponentToggles[menu] = new SelfInputActiveStateToggle(this);
				AddChild(menu);
				menu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/EditRole"), onClick: OnEditRoleClicked);
				menu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/Copy"), onClick: OnCopyRoleClicked);
				var paste = menu.AddSubCategory(Garvetix.Localization.Strings.KeyString("CrewBox/Paste"));
				paste.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteRole"), onClick: OnPasteRoleClicked);
				paste.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteInfo"), onClick: OnPasteInfoClicked);
				paste.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PastePriorities"), onClick: OnPastePrioritiesClicked);
				var pasteInsertBefore = paste.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteInsertBefore"), onClick: OnPasteInsertNewBeforeClicked);
				pasteInsertBefore.ToolTips.InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");
				var pasteInsertAfter = paste.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/PasteInsertAfter"), onClick: OnPasteInsertNewAfterClicked);
				pasteInsertAfter.ToolTips.InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");
				var duplicate = menu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/Duplicate"), onClick: OnDuplicateRoleClicked);
				duplicate.ToolTips.InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/AddRoleDisabledTip");
				var delete = menu.AddItem(Garvetix.Localization.Strings.KeyString("CrewBox/DeleteRole"), onClick: OnDeleteRoleClicked);
				delete.ToolTips.InputDisabledTextProvider = Garvetix.Localization.Strings.KeyString("CrewBox/CantDeleteRoleTip");
				// Re-checked each frame the menu is active. Paste needs a copied role, insert and
				// duplicate need fewer than 50 roles, and delete needs more than one, so this menu
				// can never remove a ship's last role.
				menu.BeforeInputWhileActive((_, _) => {
					paste.SelfInputActive = CrewToolbox.CopiedRole != null;
					pasteInsertBefore.SelfInputActive = _toolbox._ship != null && _toolbox._ship.Roles.Count < 50;
					pasteInsertAfter.SelfInputActive = _toolbox._ship != null && _toolbox._ship.Roles.Count < 50;
					duplicate.SelfInputActive = _toolbox._ship != null && _toolbox._ship.Roles.Count < 50;
					delete.SelfInputActive = _toolbox._ship != null && _toolbox._ship.Roles.Count > 1;
				});

				// Add dragging.
				var dragSource = new WidgetDragAndDropSource(Role);
				// The dragged image shares the button's sprite at its desired or natural size;
				// Update keeps its tint on the role colour.
				_dragWidget = new Image(_btn.ImageSprite);
				_dragWidget.Size = _dragWidget.Sprite.DesiredSize ?? _dragWidget.Sprite.Size;
				dragSource.DragWidget = _dragWidget;
				Components.Add(dragSource);

				// Alt-click focuses the menu, which opens it.
				this.ConfigureAltClick(Inputs.General.UIAltClick, (_,_) => {
					menu.FocusController.RequestFocus();
				}, Garvetix.Gui.WidgetRules.Instance.RightClickCursor);

				// Closes this role's edit window when the button goes inactive.
				Deactivated += OnDeactivated;

				// Init animations.
				Garvetix.Gui.WidgetRules.AddWidgetLocationTweens(this, 0.2f);
				// Same fade and slide as the toolbox, but over 0.2 s and with a 100-unit drop.
				Triggers.Add(new WidgetSelfActiveTweenTrigger(
					(widget, weightFunc) => {
						widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite,
						                                                        () => 1 - weightFunc()));
						widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(0, 100),
						                                                         () => 1 - weightFunc()));
					}
				) {
					InTime = 0.2f,
					OutTime = 0.2f,
					DontAnimateAtFull = true,
				});

				Update(crewCount);

				// The selection state is registered on parenting and removed on unparenting, so a
				// button that leaves the roles box stops holding a SetCrewRoleState.
				Parented += OnParented;
				Unparenting += OnUnparenting;

				MouseEntered += OnMouseEntered;
				MouseLeft += OnMouseLeft;
			}

			/// <summary>
			/// Refreshes the name, both tints and the crew count from the role; UpdateRoles calls
			/// it for existing buttons.
			/// </summary>
			public void Update(int crewCount)
			{
				_btn.Text = Role.Name;
				_btn.ImageSprite.VertexColor = Role.Color.Displayed;
				_dragWidget.Sprite.VertexColor = Role.Color.Displayed;
				_crewCount.Text = crewCount.ToString();
			}

			/// <summary>
			/// Keeps at most one edit window per button: a second call raises the open window. The
			/// window clears the reference when it deactivates and leaves the root after its
			/// rendering ends.
			/// </summary>
			public void OpenRoleEditor()
			{
				if (_toolbox._ship == null)
					return;

				if (_editWindow == null)
				{
					var editWindow = new RoleEditWindow(_toolbox.Game, _toolbox._ship, Role);
					_toolbox.Game.Gui.RootWidget.AddChild(editWindow);
					editWindow.SelfDeactivated += (a, b) => _editWindow = null;
					editWindow.SelfRenderingDeactivated += (a, b) =>
						_toolbox.Game.Gui.RootWidget.Children.Remove(editWindow);
					_editWindow = editWindow;
				}
				else
					_toolbox.Game.Gui.RootWidget.Children.RaiseToFront(_editWindow);
			}

			private void OnEditRoleClicked(object sender, EventArgs e)
			{
				OpenRoleEditor();
			}

			private void OnCopyRoleClicked(object sender, EventArgs e)
			{
				// Stores a clone, so later edits to this role do not change the copied role.
				CopiedRole = Role.Clone();
			}
			/// <summary>
			/// Paste role copies both basic info and priorities onto this role; the two handlers
			/// below copy each part alone.
			/// </summary>
			private void OnPasteRoleClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null && CopiedRole != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					rui.CopyBasicInfo(CopiedRole, Role);
					rui.CopyPriorities(CopiedRole, Role);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}
			private void OnPasteInfoClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null && CopiedRole != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					rui.CopyBasicInfo(CopiedRole, Role);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnPastePrioritiesClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null && CopiedRole != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					rui.CopyPriorities(CopiedRole, Role);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnPasteInsertNewBeforeClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null && CopiedRole != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					// Insert-before uses this role's current index and insert-after uses index +
					// 1; for role B in [A,B,C] these are 1 and 2.
					int insertIdx = _toolbox._ship.Roles.IndexOf(Role);
					rui.AddRole(CopiedRole, App.Rand, insertIdx);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnPasteInsertNewAfterClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null && CopiedRole != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					int insertIdx = _toolbox._ship.Roles.IndexOf(Role) + 1;
					rui.AddRole(CopiedRole, App.Rand, insertIdx);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnDuplicateRoleClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					int insertIdx = _toolbox._ship.Roles.IndexOf(Role) + 1;
					// Passes this button's own role to AddRole at the next index, the same call
					// the paste inserts make with the copied role.
					rui.AddRole(Role, App.Rand, insertIdx);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnDeleteRoleClicked(object sender, EventArgs e)
			{
				if (_toolbox._ship != null)
				{
					using var rui = RoleUpdateInfo.Alloc(_toolbox._ship);
					rui.RemoveRole(Role);
					_toolbox._ship.RoleHistory.RegisterUpdate(rui);
					_toolbox.Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					_toolbox._ship.Metadata.HasUnsavedChanges = true;
				}
			}

			private void OnDeactivated(object sender, EventArgs e)
			{
				if (_editWindow != null)
					_editWindow.SelfActive = false;
			}

			private void OnParented(object sender, ParentEventArgs e)
			{
				_toolbox.Game.Gui.SelectionStates.Add(_btn, new SetCrewRoleState(_toolbox.Game, Role));
				_btn.SelectionController.SelectionManager = _toolbox.Game.Gui.StateSelectionManager;
			}

			private void OnUnparenting(object sender, ParentEventArgs e)
			{
				_toolbox.Game.Gui.SelectionStates.Remove(_btn);
				_btn.SelectionController.SelectionManager = null;
			}

			private void OnMouseEntered(object sender, EventArgs e)
			{
				_toolbox.HoveredRole = Role;
			}

			private void OnMouseLeft(object sender, EventArgs e)
			{
				// Clears the hover only if it still names this role, so when the mouse enters a
				// neighbouring button before this one's leave event, the new hover is not wiped.
				if (_toolbox.HoveredRole == Role)
					_toolbox.HoveredRole = null;
			}
		}
		/// <summary>
		/// Passed by ref to IsRoleToBeHighlighted; its single flag overrides the hover test.
		/// </summary>
		private struct RoleHighlightInfo
		{
			public bool highlightAllQuarters;
		}
	}
}
