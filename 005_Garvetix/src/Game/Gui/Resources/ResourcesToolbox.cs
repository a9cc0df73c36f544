/*
 * Runs the resources tool window for the one ship the local player has selected, and draws that
 * ship's storage and transfer overlays. The constructor builds every widget once. After that,
 * OnUpdatingUIState runs each frame while the toolbox is active: it closes the toolbox when the
 * selection or the player's command rights change, and otherwise syncs undo/redo, the resource
 * buttons, the mirror lines and the context buttons. Activation captures the ship and saves and
 * then locks the camera; deactivation restores both. While the toolbox renders, OnDrawOverlays is
 * hooked to the sim's overlay event, and the per-tile text renderers and per-storage toggle
 * buttons it keeps are dropped when rendering stops. Resource edits are built as
 * ResourcesUpdateInfo, registered in the ship's history and sent as multiplayer inputs.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Layout;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Game.Gui.Crew;

namespace Garvetix.Game.Gui.Resources
{
	partial class ResourcesToolbox : LayoutBox, IShipToolbox
	{
		/// <summary>
		/// Root for the sim, the GUI, settings and the net manager; Sim and Rules below are re-read
		/// through it on every access, not cached.
		/// </summary>
		public GameRoot Game { get; }
		public SimRoot Sim { get { return Game.Sim; } }
		public ResourceGuiRules Rules { get { return Game.Rules.GameGui.Resources; } }
		/// <summary>
		/// The window built in the constructor; AdjustViewingRect reads its screen position, and
		/// callers treat it as the visible body of the toolbox.
		/// </summary>
		public Widget PrimaryWidget { get; }

		/// <summary>
		/// Ship being edited. It is set in OnSelfActivated and set to null in OnSelfDeactivated,
		/// and every handler that touches a ship checks it for null first.
		/// </summary>
		Ship _ship;
		/// <summary>
		/// Last non-null _ship seen by OnDrawOverlays. It outlives deactivation, so overlays and
		/// GetAllTransferJobs keep using that ship while _ship is null, as long as the ship stays
		/// in this Sim.
		/// </summary>
		Ship _overlayShip;

		/// <summary>
		/// One button per resource type that has an icon, in rules order; each is refreshed every
		/// frame by OnUpdatingUIState.
		/// </summary>
		readonly List<ResourceButton> _resourceButtons = new List<ResourceButton>();

		readonly ImageButton _undoBtn;
		readonly ImageButton _redoBtn;

		/// <summary>
		/// Keyed by tile centre in ship space, so a tile keeps its renderer from frame to frame;
		/// renderers are disposed when their tile stops being drawn or the caches are cleared.
		/// </summary>
		readonly Dictionary<Vector2, TileCountRenderer> _tileCountRenderers = new Dictionary<Vector2, TileCountRenderer>();
		/// <summary>
		/// Both dictionaries hold buttons that live on the GUI root rather than in this toolbox;
		/// they are reconciled against the visible consumers and suppliers on each overlay frame
		/// and removed by ClearOverlayCaches.
		/// </summary>
		readonly Dictionary<ResourceConsumer, ConsumptionToggleButton> _consumptionToggleButtons = new Dictionary<ResourceConsumer, ConsumptionToggleButton>();
		readonly Dictionary<BaseResourceStorage, SupplyToggleButton> _supplyToggleButtons = new Dictionary<BaseResourceStorage, SupplyToggleButton>();

		readonly ImageListItem _grabToolBtn;
		readonly ImageListItem _clearToolBtn;
		readonly ToggledImageButton _supplyToolBtn;
		/// <summary>
		/// Strip along the bottom that shows whatever buttons the current BaseResourcesState asks
		/// for, rebuilt in place each frame.
		/// </summary>
		readonly LayoutBox _contextBox;
		readonly MenuItem _cancelTransfersBtn;
		/// <summary>
		/// The four mirror-line adjusters are children of the GUI root, so hiding this toolbox does
		/// not hide them; OnUpdatingUIState shows them per mirror axis and OnSelfDeactivated turns
		/// all four off.
		/// </summary>
		readonly CenterlineAdjuster _centerlineX;
		readonly CenterlineAdjuster _centerlineY;
		readonly CenterlineAdjuster _centerlineNESW;
		readonly CenterlineAdjuster _centerlineNWSE;

		ResourceLimitsWindow _resourceLimitsWindow;

		/// <summary>
		/// Camera and direct-control values captured on activation so deactivation can put them
		/// back.
		/// </summary>
		bool _wasInDirectControlMode;
		Direction _prevCameraTargetRot;
		float _prevCameraTargetZoom;
		/// <summary>
		/// Set when rendering starts so that OnDrawOverlays skips exactly one non-supply-chain
		/// frame.
		/// </summary>
		bool _firstActiveFrame;

		/// <summary>
		/// Written by ResourceButton handlers. Hover wins over selection when choosing which type
		/// to highlight in overlays and transfer lines.
		/// </summary>
		public ID<ResourceRules>? SelectedResourceType { get; private set; }
		public ID<ResourceRules>? HoveredResourceType { get; private set; }

		public ResourcesToolbox(GameRoot game, GameGui gameGui)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));
			Game = game;

			AnchorRect = AnchorPresets.Fill;
			NineSlice.Flags = NineSliceFlags.None;
			InputBlockMode = InputBlockMode.None;

			// Starts hidden; the tween below fades it in and out over 0.1 s each way.
			SelfActive = false;
			// Both influencers scale with 1 - weight: at weight 0 the box is fully transparent and
			// shifted by (0, 50); at weight 0.5 it is half faded and shifted by 25; at weight 1 it
			// is unaffected.
			Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(
					Color.TransparentWhite,
					() => 1f - weightFunc(),
					true,
					ColorChannelMask.All));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(
					new Vector2(0f, 50f),
					() => 1f - weightFunc(),
					true,
					DimensionMask.All));
			})
			{
				InTime = 0.1f,
				OutTime = 0.1f,
				DontAnimateAtFull = true,
			});

			Triggers.Add(new WidgetActivatedTrigger(w => App.Audio.Play(WidgetRules.Instance.DialogOpenSoundEffect, AudioGroups.Interface, false)));
			Triggers.Add(new WidgetDeactivatedTrigger(w => App.Audio.Play(WidgetRules.Instance.DialogCloseSoundEffect, AudioGroups.Interface, false)));

			// Tooltips of children are shown through the game GUI's label above, not a label of
			// their own.
			ToolTipDisplay = gameGui.ToolTipLabelAbove;

			WindowBox window = new WindowBox(WidgetRules.Instance.FixedWindowBox);
			window.TitleTextProvider = Strings.KeyString("ResourcesBox/Title");
			window.TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
			window.TitleLabel.TextRenderer.Padding = new Borders(10, 0, 0, 0);
			// The window is fixed at height 168 and cannot be dragged, resized or raised; its
			// close button shares the open/close hotkey, so the same key toggles it shut.
			window.Height = 168;
			window.DockMode = DockMode.Floating;
			window.NineSlice.Flags = NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.TopRight;
			window.ResizeController.SelfActive = false;
			window.DragController.SelfActive = false;
			window.TitleBox.DockedChildren.BorderPadding = new Borders(2, 0, 2, 0);
			window.ScrollBarController.ShowVertical = ScrollBarShowMode.WhenNeeded;
			window.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
			window.HorizontalScrollBar.SelfActive = false;
			window.VerticalScrollBar.SelfActive = false;
			window.RaiseController.SelfActive = false;
			window.AutoClose = false;
			window.CloseButton.Clicked += OnCloseClicked;
			window.CloseButton.Hotkey = Inputs.Resources.OpenClose;
			DockedChildren.Add(window);
			// The window is registered as an indicator blocker for its whole life; context buttons
			// are added and removed from the same list as they come and go.
			gameGui.IndicatorBlockers.Add(window);
			PrimaryWidget = window;

			// Anchored to the bottom with Top = -60, which gives a 60-unit strip; its children are
			// centred along the bottom with 10 units of padding.
			_contextBox = new LayoutBox();
			_contextBox.AnchorRect = AnchorPresets.BottomStretch;
			_contextBox.Top = -60;
			_contextBox.NineSlice.Flags = NineSliceFlags.None;
			_contextBox.InputBlockMode = InputBlockMode.None;
			_contextBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
			_contextBox.Children.BorderPadding = new Borders(0f, 0f, 0f, 10f);
			_contextBox.Children.WidgetPadding = new Vector2(10f, 10f);
			_contextBox.Children.ClipChildren = false;
			_contextBox.DockedChildren.ClipChildren = false;
			_contextBox.DockedChildren.CullChildren = false;
			AddChild(_contextBox);

			// Undo starts with the disabled shader and swaps shaders as its input state flips;
			// OnUpdatingUIState drives that state from the ship's history.
			_undoBtn = new ImageButton(WidgetRules.Instance.UndoButton);
			_undoBtn.DockMode = DockMode.Left;
			_undoBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/UndoTip");
			_undoBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("ResourcesBox/NothingToUndo");
			_undoBtn.Clicked += OnUndoClicked;
			_undoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			_undoBtn.InputActivated += (a, b) => _undoBtn.ImageSprite.Shader = null;
			_undoBtn.InputDeactivated += (a, b) => _undoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			window.TitleBox.DockedChildren.Add(_undoBtn);
			_redoBtn = new ImageButton(WidgetRules.Instance.RedoButton);
			_redoBtn.DockMode = DockMode.Left;
			_redoBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/RedoTip");
			_redoBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("ResourcesBox/NothingToRedo");
			_redoBtn.Clicked += OnRedoClicked;
			_redoBtn.InputActivated += (a, b) => _redoBtn.ImageSprite.Shader = null;
			_redoBtn.InputDeactivated += (a, b) => _redoBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			window.TitleBox.DockedChildren.Add(_redoBtn);

			// Hamburger menu. Several items re-evaluate their enabled or visible state each time
			// the menu box opens, rather than every frame.
			MenuCategory categoryMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenuUp);
			window.TitleBox.DockedChildren.Add(categoryMenu);

			MenuItem saveButton = categoryMenu.AddItem(Strings.KeyString("Hud/SaveShip"), null, OnSaveClicked);
			saveButton.ToolTips.TextProvider = Strings.KeyString("Hud/SaveShipTip");
			categoryMenu.AddSeparator();
			MenuItem transferResources = categoryMenu.AddItem(Strings.KeyString("ResourcesBox/TransferCrewOrResources"), null, OnTransferResourcesClicked);
			transferResources.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/TransferCrewOrResourcesTip");
			// Enabled only when CrewAndResourceTransferWindow reports valid ships for this Sim at
			// the moment the menu opens.
			categoryMenu.MenuBox.Activated += (a, b) => transferResources.SelfInputActive = CrewAndResourceTransferWindow.HasValidShips(Sim);

			_cancelTransfersBtn = categoryMenu.AddItem(Strings.KeyString("ResourcesBox/CancelTransfers"), null, OnCancelTransfersClicked);
			// Enabled when at least one manual transfer job exists; DrawScheduledTransfers also
			// updates this every overlay frame.
			categoryMenu.MenuBox.Activated += (a, b) => _cancelTransfersBtn.SelfInputActive = GetAllTransferJobs(true).Any();

			// Restock is sent as a multiplayer input for the current ship, and the item is only
			// visible in modes that allow free building.
			MenuItem restockResources = categoryMenu.AddItem(Strings.KeyString("ResourcesBox/RestockResources"), null, delegate
			{
				if (_ship != null)
					Game.NetManager.EnqueueInput(new MPRestockResourcesInput(_ship));
			});
			restockResources.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/RestockResourcesTip");
			categoryMenu.MenuBox.Activated += (a, b) => restockResources.SelfActive = Sim.Mode.AllowFreeBuild;

			categoryMenu.AddSeparator();
			MenuItem clearTypes = categoryMenu.AddItem(Strings.KeyString("ResourcesBox/ClearTileTypes"), null, OnClearTileTypesClicked);
			clearTypes.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ClearTileTypesTip");
			MenuItem clearSupply = categoryMenu.AddItem(Strings.KeyString("ResourcesBox/ClearAllSupplyTargets"), null, OnClearSupplyTargetsClicked);
			clearSupply.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ClearAllSupplyTargetsTip");
			categoryMenu.AddItem(Strings.KeyString("ResourcesBox/SetResourceLimits"), null, (a, b) => ShowResourceLimitsWindow());

			categoryMenu.AddSeparator();
			// Each checkbox starts from its Settings value and writes straight back on change; the
			// overlay code reads Settings each frame, so changes apply immediately.
			MenuToggleItem showCounts = categoryMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("ResourcesBox/ShowResourceCounts"), Settings.ShowResourceCounts);
			showCounts.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ShowResourceCountsTip");
			showCounts.SelectionChanged += delegate { Settings.ShowResourceCounts = showCounts.IsSelected; };
			MenuToggleItem showTransfers = categoryMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("ResourcesBox/ShowResourceTransfers"), Settings.ShowResourceTransfers);
			showTransfers.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ShowResourceTransfersTip");
			showTransfers.SelectionChanged += delegate { Settings.ShowResourceTransfers = showTransfers.IsSelected; };
			MenuToggleItem showAllResources = categoryMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("ResourcesBox/ShowAllResources"), Settings.ShowAllResourceTypes);
			showAllResources.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ShowAllResourcesTip");
			showAllResources.SelectionChanged += delegate { Settings.ShowAllResourceTypes = showAllResources.IsSelected; };
			MenuToggleItem showUnselectedResourceAssignment = categoryMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("ResourcesBox/ShowUnselectedResourceAssignment"), Settings.ShowUnselectedResourceAssignment);
			showUnselectedResourceAssignment.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ShowUnselectedResourceAssignmentTip");
			showUnselectedResourceAssignment.SelectionChanged += delegate { Settings.ShowUnselectedResourceAssignment = showUnselectedResourceAssignment.IsSelected; };

			// Left-docked column of tool buttons, sized to its content, tiled with the layout
			// algorithm's own parameters.
			LayoutBox toolBox = new LayoutBox();
			toolBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			toolBox.DockMode = DockMode.Left;
			toolBox.AutoSize.AutoWidthMode = AutoSizeMode.ContentOrMinSizeFit;
			toolBox.NineSlice.Flags = NineSliceFlags.Bottom;
			toolBox.Children.LayoutAlgorithm = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.YMin_XProgresses, false, 2);
			toolBox.Children.BorderPadding = new Borders(10f, 10f, 10f, 10f);
			toolBox.Children.WidgetPadding = new Vector2(10f, 10f);
			window.DockedChildren.Add(toolBox);

			// The clear tool maps to SetResourceTileTypeState with a null type. Like the other
			// tools, it shares gameGui.StateSelectionManager, and gameGui.SelectionStates maps
			// each button to the state it enables.
			_clearToolBtn = new ImageListItem(Rules.ClearToolIcon, WidgetRules.Instance.ToolButton);
			_clearToolBtn.Size = new Vector2(50f, 50f);
			_clearToolBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ClearToolTip");
			_clearToolBtn.Hotkey = Inputs.Resources.ClearTool;
			_clearToolBtn.StateNormalNineSlice.Flags = NineSliceFlags.Everything;
			_clearToolBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.Everything;
			_clearToolBtn.StatePressedNineSlice.Flags = NineSliceFlags.Everything;
			_clearToolBtn.StateDisabledNineSlice.Flags = NineSliceFlags.Everything;
			_clearToolBtn.SelectedNineSlice.Flags = NineSliceFlags.Everything;
			_clearToolBtn.SelectionController.EnableDeselect = true;
			_clearToolBtn.SelectionController.DeselectWhenDeactivated = true;
			_clearToolBtn.SelfInputActivated += (a, b) => _clearToolBtn.ImageSprite.Shader = null;
			_clearToolBtn.SelfInputDeactivated += (a, b) => _clearToolBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			toolBox.AddChild(_clearToolBtn);
			_clearToolBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			// The null resource id is what distinguishes this state from the per-resource states
			// added in the loop below.
			gameGui.SelectionStates.Add(_clearToolBtn, new SetResourceTileTypeState(game, null));

			_grabToolBtn = new ImageListItem(Rules.GrabToolIcon, WidgetRules.Instance.ToolButton);
			_grabToolBtn.Size = new Vector2(50f, 50f);
			_grabToolBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/GrabToolTip");
			_grabToolBtn.Hotkey = Inputs.Resources.GrabTool;
			_grabToolBtn.StateNormalNineSlice.Flags = NineSliceFlags.Everything;
			_grabToolBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.Everything;
			_grabToolBtn.StatePressedNineSlice.Flags = NineSliceFlags.Everything;
			_grabToolBtn.StateDisabledNineSlice.Flags = NineSliceFlags.Everything;
			_grabToolBtn.SelectedNineSlice.Flags = NineSliceFlags.Everything;
			_grabToolBtn.SelectionController.EnableDeselect = true;
			_grabToolBtn.SelectionController.DeselectWhenDeactivated = true;
			_grabToolBtn.SelfInputActivated += (a, b) => _grabToolBtn.ImageSprite.Shader = null;
			_grabToolBtn.SelfInputDeactivated += (a, b) => _grabToolBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			toolBox.AddChild(_grabToolBtn);
			_grabToolBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			gameGui.SelectionStates.Add(_grabToolBtn, new MoveResourcesState(game));

			// Switch button that swaps between the on and off icons as it is selected; its state,
			// SupplyChainState, is given this toolbox.
			_supplyToolBtn = new ToggledImageButton(Rules.SupplyChainToolOffIcon, WidgetRules.Instance.SwitchButton);
			_supplyToolBtn.Size = new Vector2(50f, 50f);
			_supplyToolBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/SupplyToolTip");
			_supplyToolBtn.Hotkey = Inputs.Resources.SupplyTool;
			_supplyToolBtn.SelectionController.EnableDeselect = true;
			_supplyToolBtn.Selected += (a, b) => _supplyToolBtn.ImageSprite.CopySpriteFrom(Rules.SupplyChainToolOnIcon);
			_supplyToolBtn.Deselected += (a, b) => _supplyToolBtn.ImageSprite.CopySpriteFrom(Rules.SupplyChainToolOffIcon);
			toolBox.AddChild(_supplyToolBtn);
			_supplyToolBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			gameGui.SelectionStates.Add(_supplyToolBtn, new SupplyChainState(game, this));

			AddMirrorModeButton(toolBox);

			// Step sizes of 117 equal one ResourceButton height (112) plus the 5-unit widget
			// padding, so each wheel notch or page scrolls one row; the wheel amount is negative
			// to match the wheel's direction.
			ScrollBox scrollBox = new ScrollBox();
			scrollBox.AnchorRect = AnchorPresets.Fill;
			scrollBox.NineSlice.Flags = NineSliceFlags.None;
			scrollBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			scrollBox.Children.BorderPadding = new Borders(10f);
			scrollBox.Children.WidgetPadding = new Vector2(5f);
			scrollBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
			scrollBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Always;
			scrollBox.VerticalScrollBar.IncrementAmount = 117f;
			scrollBox.VerticalScrollBar.PageSize = 117f;
			scrollBox.ScrollWheelController.IncrementAmount = -117f;
			window.AddChild(scrollBox);

			// Types without an icon get no button and so cannot be chosen for tiles from here.
			foreach (ResourceRules rr in GameApp.Rules.Resources)
			{
				if (rr.Icon != null)
				{
					ResourceButton button = new ResourceButton(this, rr);
					scrollBox.AddChild(button);
					button.SelectionController.SelectionManager = gameGui.StateSelectionManager;
					gameGui.SelectionStates.Add(button, new SetResourceTileTypeState(game, rr.ID));
					_resourceButtons.Add(button);
				}
			}

			// Each adjuster gets a lambda rather than the ship itself, so it always reads the
			// current _ship, including null after deactivation.
			_centerlineX = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildX, () => _ship);
			_centerlineX.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_centerlineX.SelfActive = false;
			gameGui.RootWidget.AddChild(_centerlineX);
			_centerlineY = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildY, () => _ship);
			_centerlineY.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_centerlineY.SelfActive = false;
			gameGui.RootWidget.AddChild(_centerlineY);
			_centerlineNESW = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNESW, () => _ship);
			_centerlineNESW.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_centerlineNESW.SelfActive = false;
			gameGui.RootWidget.AddChild(_centerlineNESW);
			_centerlineNWSE = new CenterlineAdjuster(gameGui, Rules.MirrorLine, CenterlineAdjuster.Centerline.BuildNWSE, () => _ship);
			_centerlineNWSE.PercentileRect = new Rect(0f, 0f, 100f, 100f);
			_centerlineNWSE.SelfActive = false;
			gameGui.RootWidget.AddChild(_centerlineNWSE);

			// Ties menu items to the supply tool's selection controller: true for the supply-chain
			// items (unselected assignment, clear supply targets) and false for the tile-type
			// items (clear types, counts, transfers).
			showUnselectedResourceAssignment.ComponentToggles[showUnselectedResourceAssignment] = new SelectionStateToggle(_supplyToolBtn.SelectionController, true);
			clearTypes.ComponentToggles[clearTypes] = new SelectionStateToggle(_supplyToolBtn.SelectionController, false);
			clearSupply.ComponentToggles[clearSupply] = new SelectionStateToggle(_supplyToolBtn.SelectionController, true);
			showCounts.ComponentToggles[showCounts] = new SelectionStateToggle(_supplyToolBtn.SelectionController, false);
			showTransfers.ComponentToggles[showTransfers] = new SelectionStateToggle(_supplyToolBtn.SelectionController, false);

			WidgetRules.AddBlur(window);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
			RenderingActivated += OnRenderingActivated;
			RenderingDeactivated += OnRenderingDeactivated;
			// OnUpdatingUIState runs each frame before input, only while this toolbox is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
		}

		/// <summary>
		/// Moves the view rect's bottom edge up to the window's top edge, so the game view excludes
		/// the part the toolbox covers.
		/// </summary>
		public void AdjustViewingRect(ref Rect viewRect)
		{
			viewRect.Bottom = PrimaryWidget.ScreenRect.Top;
		}

		/// <summary>
		/// The limits window is created on first use and reused afterwards; each call shows it and
		/// raises it to the front, and OnSelfDeactivated hides it.
		/// </summary>
		public void ShowResourceLimitsWindow()
		{
			if (_resourceLimitsWindow == null)
			{
				_resourceLimitsWindow = new ResourceLimitsWindow(Game);
				Game.Gui.FloatingWindows.AddChild(_resourceLimitsWindow);
			}
			_resourceLimitsWindow.SelfActive = true;
			Game.Gui.FloatingWindows.Children.RaiseToFront(_resourceLimitsWindow);
		}

		/// <summary>
		/// Mirror state lives in the ship's metadata, not in the button, so the button re-reads it
		/// whenever it activates and writes it on every toggle.
		/// </summary>
		private void AddMirrorModeButton(LayoutBox box)
		{
			ToggledImageButton mirrorBtn = new ToggledImageButton(Rules.MirrorOffSprite, WidgetRules.Instance.SwitchButton);
			mirrorBtn.Size = new Vector2(50f, 50f);
			mirrorBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/MirrorToggleTip");
			mirrorBtn.Hotkey = Inputs.Design.ToggleMirrorMode;
			mirrorBtn.SelectionController.EnableSelect = true;
			mirrorBtn.SelectionController.EnableDeselect = true;
			box.AddChild(mirrorBtn);

			mirrorBtn.SelfInputActivated += (a, b) => mirrorBtn.ImageSprite.Shader = null;
			mirrorBtn.SelfInputDeactivated += (a, b) => mirrorBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			// Resync on activation; with no ship the button shows off.
			mirrorBtn.Activated += delegate { mirrorBtn.IsSelected = _ship?.Metadata.BuildMirrorEnabled ?? false; };
			// Without a ship only the sprite changes, and nothing is stored.
			mirrorBtn.Selected += delegate
			{
				if (_ship != null)
					_ship.Metadata.BuildMirrorEnabled = true;
				mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOnSprite);
			};
			mirrorBtn.Deselected += delegate
			{
				if (_ship != null)
					_ship.Metadata.BuildMirrorEnabled = false;
				mirrorBtn.ImageSprite.CopySpriteFrom(Rules.MirrorOffSprite);
			};
			// Alt-click opens a menu with one radio item for each MirrorAxis value. The menu has
			// its own SelectionManager, so only one axis is checked at a time.
			mirrorBtn.ConfigureAltClick(Inputs.General.UIAltClick, (s, t) =>
			{
				ContextMenu menu = new ContextMenu();
				SelectionManager selMgr = new SelectionManager();
				foreach (MirrorAxis axis in Enum.GetValues(typeof(MirrorAxis)))
				{
					MenuToggleItem item = menu.AddToggleItem(ToggleButton.Style.RadioButton, Strings.KeyString("MirrorAxis/" + axis), false);
					item.SelectionController.SelectionManager = selMgr;
					// Checked only for the ship's exact axis value; with no ship, null never
					// equals an axis and nothing is checked.
					item.IsSelected = _ship?.Metadata.BuildMirrorAxis == axis;
					item.Selected += (g, r) =>
					{
						if (_ship != null)
							_ship.Metadata.BuildMirrorAxis = axis;
					};
				}
				menu.AddSeparator();

				// Reset is enabled only when at least one of the four centerlines has been set,
				// and clicking it sets all four back to null.
				MenuItem resetBtn = menu.AddItem(Strings.KeyString("ResourcesBox/ResetMirrorLines"), null, null);
				resetBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/ResetMirrorLinesTip");
				resetBtn.SelfInputActive = _ship != null &&
					(_ship.Metadata.BuildCenterlineX != null ||
					_ship.Metadata.BuildCenterlineY != null ||
					_ship.Metadata.BuildCenterlineNESW != null ||
					_ship.Metadata.BuildCenterlineNWSE != null);
				resetBtn.Clicked += (s, t) =>
				{
					if (_ship != null)
					{
						_ship.Metadata.BuildCenterlineX = null;
						_ship.Metadata.BuildCenterlineY = null;
						_ship.Metadata.BuildCenterlineNESW = null;
						_ship.Metadata.BuildCenterlineNWSE = null;
					}
				};

				// Opens below the mirror button, with the menu's top-left at the button's
				// bottom-left.
				menu.ShowNear(this.Root, mirrorBtn.ScreenRect, Corner.BottomLeft, Corner.TopLeft);
			}, WidgetRules.Instance.RightClickCursor, false);
		}

		/// <summary>
		/// Per-frame sync. It first closes the toolbox if its ship is no longer the single
		/// selection or can no longer be edited by the local player, then refreshes every stateful
		/// control.
		/// </summary>
		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.GetSingleSelectedShip(true) != _ship)
			{
				OnCloseClicked(null, null);
				return;
			}
			// Staying open requires local command of the ship, plus either crew-command rights or
			// legal construction.
			if (!_ship.Commands.IsCommandableByLocalPlayer || !(_ship.Commands.CanExecuteCrewCommandsFromLocalPlayer || _ship.IsConstructionLegal))
			{
				OnCloseClicked(null, null);
				return;
			}
			// When no tool is selected at all, the grab tool becomes the default.
			if (Game.Gui.StateSelectionManager.SelectedCount == 0)
				_grabToolBtn.IsSelected = true;

			// Undo and redo hotkeys are handled here rather than by the buttons, and only when
			// there is a step to take.
			_undoBtn.SelfActive = true;
			_undoBtn.SelfInputActive = _ship.ResourcesHistory.HasUndo;
			if (_undoBtn.SelfInputActive && Inputs.Design.Undo.WasPressed)
				OnUndoClicked(null, null);
			_redoBtn.SelfActive = true;
			_redoBtn.SelfInputActive = _ship.ResourcesHistory.HasRedo;
			if (_redoBtn.SelfInputActive && Inputs.Design.Redo.WasPressed)
				OnRedoClicked(null, null);

			for (int i = 0; i < _resourceButtons.Count; i++)
				_resourceButtons[i].Update();

			// Each adjuster follows one bit of the axis value, so an axis holding both Vertical
			// and Horizontal bits shows the X and Y adjusters together.
			_centerlineX.SelfActive = _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.Vertical) != 0;
			_centerlineY.SelfActive = _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.Horizontal) != 0;
			_centerlineNESW.SelfActive = _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNESW) != 0;
			_centerlineNWSE.SelfActive = _ship.Metadata.BuildMirrorEnabled && (_ship.Metadata.BuildMirrorAxis & MirrorAxis.DiagonalNWSE) != 0;

			// Grab and clear are input-disabled while the supply tool is selected.
			_grabToolBtn.SelfInputActive = (!_supplyToolBtn.IsSelected);
			_clearToolBtn.SelfInputActive = (!_supplyToolBtn.IsSelected);

			// Reconciles _contextBox with the buttons requested by the current state, keeping
			// matches in order. Example: children [A,B,C] and requests [A,C,D] give A matched, B
			// removed, C matched, then D appended, for [A,C,D]. Every removal also drops the
			// button from the indicator blockers and steps i back.
			using (TempList<Widget> contextButtons = TempList<Widget>.Alloc())
			{
				if(this.Game.Gui.GetSelectionState() is BaseResourcesState selState)
				{
					selState.GetContextButtons(contextButtons);
				}
				IEnumerator<Widget> requestedButtons = contextButtons.GetEnumerator();
				Widget requestedButton = requestedButtons.MoveNext() ? requestedButtons.Current : null;
				for (int i = 0; i < _contextBox.Children.Count; i++)
				{
					Widget oldButton = _contextBox.Children[i];
					if (oldButton == requestedButton)
					{
						requestedButton = requestedButtons.MoveNext() ? requestedButtons.Current : null;
						continue;
					}
					Game.Gui.IndicatorBlockers.Remove(oldButton);
					_contextBox.Children.RemoveAt(i);
					i--;
				}
				while (requestedButton != null)
				{
					_contextBox.AddChild(requestedButton);
					Game.Gui.IndicatorBlockers.Add(requestedButton);
					requestedButton = requestedButtons.MoveNext() ? requestedButtons.Current : null;
				}
			}
		}

		/// <summary>
		/// Captures the selected ship. With none, the toolbox switches itself off at once and
		/// nothing else is set up.
		/// </summary>
		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			if (_ship == null)
			{
				SelfActive = false;
				return;
			}

			// Forces ship interiors on and remembers direct control, so OnSelfDeactivated can
			// restore it.
			Game.Gui.ShipGui.OverrideShowShipInteriors = true;
			_wasInDirectControlMode = Game.Gui.ShipGui.ShipsCard.DirectControlEnabled;

			// When a frame of rotation is already set, Direction.Zero is saved instead of the
			// current target rotation.
			_prevCameraTargetRot = Sim.Camera.ViewController.FrameOfRotation != null ? Direction.Zero : Sim.Camera.ViewController.FRTargetRotation;
			_prevCameraTargetZoom = Sim.Camera.ViewController.FRTargetZoomScale;
			// Setting the target zoom to the current zoom stops any zoom in progress, after the
			// old target has been saved for restoring.
			Sim.Camera.ViewController.FRTargetZoomScale = Sim.Camera.ViewController.FRZoomScale;
			// The camera work is deferred to a one-time pre-draw callback, with int.MaxValue as
			// its order argument. _ship is checked again there because deactivation may clear it
			// first.
			Root.AddOneTimePreDrawCallback((a) =>
			{
				if (_ship != null)
				{
					float diameter = _ship.GetWorldBoundingRadius() * 2;
					// Zooms to fit the ship's bounding diameter, e.g. radius 12 gives a 24 by 24
					// area, and recentres on the ship if that zoomed in or the camera lies outside
					// the ship's bounding circle.
					bool zoomedIn = Sim.Camera.ViewController.ZoomInToFit(new Vector2(diameter, diameter));
					if (zoomedIn || !(Sim.Camera.WorldLocation is var p && _ship.WorldBoundingCircle.Contains(ref p)))
						Sim.Camera.ViewController.FocusOn(_ship);

					Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship), true);
					// The camera is tied to the ship; rotation follows it only with
					// ResourcesAutoRotate, which then also turns the target rotation 90° past the
					// flight direction.
					Sim.Camera.ViewController.SetFrameOfRotation(Settings.ResourcesAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null, true, Settings.ResourcesAutoRotate);
					if (Settings.ResourcesAutoRotate)
						Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + (float)Angle.Ninety;
				}
			}, int.MaxValue);

			Sim.Overlays.ShowShipGrid = true;
			Sim.Overlays.DimBackground = true;
			// The supply tool starts in whatever state the shared CrewToolbox.WasInTargetMode flag
			// holds, so this mode carries between the crew and resources toolboxes.
			_supplyToolBtn.IsSelected = CrewToolbox.WasInTargetMode;
		}
		/// <summary>
		/// Reverses OnSelfActivated, saving the supply tool's state into the shared flag before
		/// deselecting it.
		/// </summary>
		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			CrewToolbox.WasInTargetMode = _supplyToolBtn.IsSelected;
			_supplyToolBtn.IsSelected = false;
			Game.Gui.ShipGui.OverrideShowShipInteriors = null;
			Game.Gui.ShipGui.ShipsCard.DirectControlEnabled = _wasInDirectControlMode;
			// If the camera is still focused on the ship, it keeps following it as a plain frame
			// of reference; otherwise it is released.
			if (Sim.Camera.ViewController.IsFocusedOn(_ship, true))
				Sim.Camera.ViewController.SetFrameOfReference(_ship, true);
			else
				Sim.Camera.ViewController.SetFrameOfReference(null, true);
			Sim.Camera.ViewController.SetFrameOfRotation(null, true, false);
			// Both restores read the settings now, at deactivation, not their values at
			// activation.
			if (Settings.ResourcesAutoRotate)
				Sim.Camera.ViewController.FRTargetRotation = _prevCameraTargetRot;
			if (Settings.RestoreZoomOnToolboxExit)
			{
				Sim.Camera.ViewController.FRTargetZoomScale = _prevCameraTargetZoom;
				Sim.Camera.ViewController.TempSuppressZoomAtCursor = true;
			}
			_centerlineX.SelfActive = false;
			_centerlineY.SelfActive = false;
			_centerlineNESW.SelfActive = false;
			_centerlineNWSE.SelfActive = false;
			Sim.Overlays.ShowShipGrid = false;
			Sim.Overlays.DimBackground = false;
			if (_resourceLimitsWindow != null)
				_resourceLimitsWindow.SelfActive = false;
			// Only _ship is cleared; _overlayShip keeps the last ship for any remaining overlay
			// frames.
			_ship = null;
		}

		bool IShipToolbox.SelfActive { set { SelfActive = value; } }
		WidgetRenderSettings IShipToolbox.RenderSettings => RenderSettings;

		/// <summary>
		/// Overlay drawing is hooked to rendering rather than to activation, so it covers the
		/// fade-out too.
		/// </summary>
		private void OnRenderingActivated(object sender, EventArgs e)
		{
			Sim.Overlays.DrawingCustomOverlays += OnDrawOverlays;
			_firstActiveFrame = true;
		}

		private void OnRenderingDeactivated(object sender, EventArgs e)
		{
			Sim.Overlays.DrawingCustomOverlays -= OnDrawOverlays;
			ClearOverlayCaches();
		}

		/// <summary>
		/// Disposes the text renderers and detaches every toggle button from the GUI root.
		/// Supply-chain frames and the end of rendering both rely on this so that no stale buttons
		/// stay on screen.
		/// </summary>
		private void ClearOverlayCaches()
		{
			foreach (TileCountRenderer tr in _tileCountRenderers.Values)
				tr.Dispose();
			_tileCountRenderers.Clear();
			foreach (ConsumptionToggleButton btn in _consumptionToggleButtons.Values)
				Game.Gui.RootWidget.Children.Remove(btn);
			_consumptionToggleButtons.Clear();
			foreach (SupplyToggleButton btn in _supplyToggleButtons.Values)
				Game.Gui.RootWidget.Children.Remove(btn);
			_supplyToggleButtons.Clear();
		}

		private void OnDrawOverlays(object sender, EventArgs e)
		{
			if (_ship != null)
				_overlayShip = _ship;
			// Nothing is drawn before any ship was seen, or once the last ship belongs to another
			// Sim.
			if (_overlayShip == null || _overlayShip.Sim != Sim)
				return;

			// The world view rect in ship space is used to skip parts that are entirely off
			// screen.
			RotRect viewRotRect = _overlayShip.TransformShapeFromWorld<RotRect>(Sim.WorldViewRect);
			if (Game.Gui.GetSelectionState() is SupplyChainState)
			{
				// In the supply-chain state only flex-grid tile icons are drawn, and the caches
				// are cleared, so toggle buttons and counts disappear.
				ClearOverlayCaches();
				using (TempList<TileOverlayInfo> tiles = TempList<TileOverlayInfo>.Alloc())
				{
					foreach (FlexResourceGrid frg in FlexResourceGrid.GetAllOnShip(_overlayShip))
					{
						Rect partRect = frg.Part.Rect;
						if (!viewRotRect.IntersectsWith(partRect))
							continue;
						for (int y = 0; y < frg.GridHeight; y++)
							for (int x = 0; x < frg.GridWidth; x++)
								tiles.Add(new TileOverlayInfo(frg[x, y]));
					}

					using (App.Graphics.PushTransformMultiply(_overlayShip.WorldTransform))
					{
						DrawTileTypeOverlays(tiles);
					}
				}
			}
			else
			{
				if (_firstActiveFrame)
				{
					// Sometimes the overlays are active during this event before they actually get updated
					// when the toolbox gets activated by starting a resource transfer. Skip that frame.
					_firstActiveFrame = false;
					return;
				}

				// Consumers are gathered first because the GridOverlayInfo constructors look up
				// each storage in this dictionary to fill IsConsuming. It is keyed by storage, and
				// Dictionary.Add throws on a repeated key, so at most one toggle-enabled consumer
				// per storage can be collected.
				using (TempDictionary<BaseResourceStorage, ResourceConsumer> consumers = TempDictionary<BaseResourceStorage, ResourceConsumer>.Alloc())
				using (TempList<BaseResourceStorage> suppliers = TempList<BaseResourceStorage>.Alloc())
				using (TempList<GridOverlayInfo> gridOverlayInfos = TempList<GridOverlayInfo>.Alloc())
				using (TempList<TileOverlayInfo> tiles = TempList<TileOverlayInfo>.Alloc())
				{
					foreach (ResourceConsumer consumer in ResourceConsumer.GetAllOnShip(_overlayShip))
					{
						if (!consumer.Rules.HasConsumptionToggle)
							continue;
						Rect partRect = consumer.Part.Rect;
						if (!viewRotRect.IntersectsWith(partRect))
							continue;
						consumers.Add(consumer.Storage, consumer);
					}
					// Only suppliers with a supply toggle get a button, but any supplier with a UI
					// tile rect gets a tile entry.
					foreach (BaseResourceStorage supplier in BaseResourceStorage.GetAllSuppliersOnShip(_overlayShip))
					{
						Rect partRect = supplier.Part.Rect;
						if (!viewRotRect.IntersectsWith(partRect))
							continue;
						if (supplier.Rules.HasSupplyToggle)
							suppliers.Add(supplier);
						if (supplier.UITileRect != null)
						{
							// don't show grids when we're placing new ones
							if (!(Game.Gui.GetSelectionState() is SetResourceTileTypeState))
								gridOverlayInfos.Add(new GridOverlayInfo(supplier, consumers));
							tiles.Add(new TileOverlayInfo(supplier));
						}
					}
					foreach (FlexResourceGrid frg in FlexResourceGrid.GetAllOnShip(_overlayShip))
					{
						Rect partRect = frg.Part.Rect;
						if (!viewRotRect.IntersectsWith(partRect))
							continue;
						// this is always shown
						gridOverlayInfos.Add(new GridOverlayInfo(frg));
						for (int y = 0; y < frg.GridHeight; y++)
							for (int x = 0; x < frg.GridWidth; x++)
								tiles.Add(new TileOverlayInfo(frg[x, y]));
					}
					foreach (TypedResourceGrid trg in TypedResourceGrid.GetAllOnShip(_overlayShip))
					{
						Rect partRect = trg.Part.Rect;
						if (!viewRotRect.IntersectsWith(partRect))
							continue;

						if (!(Game.Gui.GetSelectionState() is SetResourceTileTypeState))
							gridOverlayInfos.Add(new GridOverlayInfo(trg, consumers));
						for (int y = 0; y < trg.GridHeight; y++)
							for (int x = 0; x < trg.GridWidth; x++)
								tiles.Add(new TileOverlayInfo(trg[x, y]));
					}
					// Airlocks are outlined only when the current state asks for them.
					if ((Game.Gui.GetSelectionState() as BaseResourcesState)?.ShowAirlockTiles ?? false)
					{
						foreach (Airlock airlock in Airlock.GetAllOnShip(_overlayShip))
						{
							Rect partRect = airlock.Part.Rect;
							if (!viewRotRect.IntersectsWith(partRect))
								continue;
							gridOverlayInfos.Add(new GridOverlayInfo(airlock));
						}
					}

					// Drawn in ship space, in order: highlight frames, dim boxes, tile icons, then
					// the optional transfer lines and counts.
					using (App.Graphics.PushTransformMultiply(_overlayShip.WorldTransform))
					{
						DrawStorageHighlightOverlays(gridOverlayInfos);
						DrawStorageBoxes(gridOverlayInfos);
						DrawTileTypeOverlays(tiles);
						if (Settings.ShowResourceTransfers)
							DrawScheduledTransfers();
						if (Settings.ShowResourceCounts)
							DrawTileCountOverlays(tiles);
					}

					// The toggle buttons are placed after drawing, from the same culled consumer
					// and supplier sets.
					UpdateConsumptionToggleButtons(consumers);
					UpdateSupplyToggleButtons(suppliers);
				}
			}
		}

		/// <summary>
		/// Draws scrolling lines for each displayed transfer job touching the overlay ship, and
		/// records whether any manual job exists for the Cancel transfers item.
		/// </summary>
		private void DrawScheduledTransfers()
		{
			ID<ResourceRules>? highlightedRes = HoveredResourceType;
			if (highlightedRes == null)
				highlightedRes = SelectedResourceType;
			bool anyManualTransfers = false;
			foreach (ResourceTransferJob transferJob in GetAllTransferJobs())
			{
				// Jobs missing a sim, ship or sink ship are skipped and do not count towards
				// anyManualTransfers.
				if (transferJob.Sim == null || transferJob.Ship == null || transferJob.Sink.Ship == null)
					continue;
				SuppressRoofs(transferJob.Sink.Ship);
				bool isHighlightedRes = highlightedRes == transferJob.ResourceType;
				// A manual job that still has more requested than in hand counts here, so its
				// source line is drawn even with no pickup anticipated.
				bool isLowPriority = transferJob.IsManual && transferJob.ResourcesRequested.Displayed > transferJob.ResourcesInHand;
				anyManualTransfers |= transferJob.IsManual;
				if (transferJob.AnticipatedPickUp > 0f || isLowPriority)
				{
					if (transferJob.Source?.Sim == Sim)
					{
						// Colour picks crew versus storage source (a Nugget is drawn as crew) and
						// highlighted versus not.
						Color lineColor = isHighlightedRes ?
							(transferJob.Source is Nugget ? Rules.ResourceTransferLineSelectedCrewColor : Rules.ResourceTransferLineSelectedSourceColor) :
							(transferJob.Source is Nugget ? Rules.ResourceTransferLineUnselectedCrewColor : Rules.ResourceTransferLineUnselectedSourceColor);
						DrawDashedLine(
							transferJob.Source.GetVisualLocationOnShip(_overlayShip),
							transferJob.Sink.GetVisualLocationOnShip(_overlayShip, transferJob.Source),
							lineColor);
						SuppressRoofs(transferJob.Source?.Ship);
					}
				}
				// Each assigned crew member actually carrying this type gets its own line to the
				// sink.
				if (transferJob.ResourcesInHand > 0)
				{
					Color lineColor = isHighlightedRes ?
						Rules.ResourceTransferLineSelectedCrewColor :
						Rules.ResourceTransferLineUnselectedCrewColor;
					foreach (CrewSoul assignedCrew in transferJob.AssignedCrew)
						if (assignedCrew.CarriedResource.QuantityOfType(transferJob.ResourceType) > 0)
						{
							DrawDashedLine(
								assignedCrew.Form.GetVisualLocationOnShip(_overlayShip),
								transferJob.Sink.GetVisualLocationOnShip(_overlayShip, assignedCrew),
								lineColor);
							SuppressRoofs(assignedCrew.CurrentShip);
						}
				}
			}
			// Set every drawn frame, so the menu item tracks the jobs drawn last.
			_cancelTransfersBtn.SelfInputActive = anyManualTransfers;
		}

		/// <summary>
		/// Frames each storage with the highlight of its state: consumption on or off, else supply on
		/// or off, else the plain highlight; the colour pulses across StorageHighlightColorLerpRange
		/// every StorageHighlightColorLerpInterval.
		/// </summary>
		private void DrawStorageHighlightOverlays(List<GridOverlayInfo> infos)
		{
			float interval = (float)Rules.StorageHighlightColorLerpInterval.Seconds;
			// Example: interval 2 s at time 3.5 s gives 3.5 % 2 = 1.5, phase 0.75 and weight 1 -
			// |1.5 - 1| = 0.5, halfway between Min and Max; at 1 s the weight is 1 (Max). A zero
			// or negative interval pins the weight at 0 (Min).
			float phase = interval > 0 ? (float)(App.Clock.Time.Seconds % interval) / interval : 0f;
			// Up and back down within one interval.
			Color color = Color.Lerp(Rules.StorageHighlightColorLerpRange.Min, Rules.StorageHighlightColorLerpRange.Max, 1f - Mathx.Abs(phase * 2f - 1f));
			foreach (GridOverlayInfo info in infos)
			{
				var nineSlice = info.IsConsuming switch
				{
					true => Rules.StorageHighlightConsumptionOnNineSlice,
					false => Rules.StorageHighlightConsumptionOffNineSlice,
					null => info.IsSupplying switch
					{
						true => Rules.StorageHighlightSupplyOnNineSlice,
						false => Rules.StorageHighlightSupplyOffNineSlice,
						null => Rules.StorageHighlightNineSlice,
					},
				};
				nineSlice.Draw(info.Rect, Direction.Zero, color);
			}
		}

		/// <summary>
		/// Dims the area of each storage with the overlay background, in StorageHighlightDimColor.
		/// </summary>
		private void DrawStorageBoxes(List<GridOverlayInfo> infos)
		{
			ISprite sprite = Rules.OverlayBackgroundSprite;
			App.Graphics.SetToMaterial(sprite);
			// The sprite's own vertex colour is tinted by the dim colour.
			Color color = sprite.VertexColor * Rules.StorageHighlightDimColor;
			foreach (GridOverlayInfo info in infos)
			{
				App.Graphics.Draw(new Quad(info.Rect, color, sprite.UVRect));
			}
		}

		/// <summary>
		/// Shows on each tile the icon of the resource it holds, or of the one it is set to take when
		/// empty: the selected resource stands out (present or empty), a tile holding another
		/// resource than it is set to is marked as incorrect, and the others are dim.
		/// </summary>
		private void DrawTileTypeOverlays(List<TileOverlayInfo> tiles)
		{
			ID<ResourceRules>? highlighted = HoveredResourceType ?? SelectedResourceType;
			foreach (TileOverlayInfo tile in tiles)
			{
				// A tile holding resources shows what it holds; an empty tile shows what it is set
				// to take, and a tile with neither is skipped.
				ID<ResourceRules>? type = tile.Count > 0 ? tile.ActualType : tile.PreferredType;
				if (type == null)
					continue;
				ISprite icon = type.Value.GetResourceRules().Icon ?? Rules.GenericTypeOverlay;
				if (icon == null)
					continue;
				Color color;
				// Example: 3 units of type A on a tile set to type B are marked incorrect. 3 units
				// of A on a tile set to A show only if A is highlighted, and an empty tile set to
				// A shows selected-empty when A is highlighted, unselected-empty otherwise.
				if (tile.Count > 0 && tile.PreferredType != null && tile.ActualType != tile.PreferredType)
					color = Rules.TileTypeOverlayIncorrectColor;
				else if (type == highlighted)
					color = tile.Count > 0 ? Rules.TileTypeOverlaySelectedPresentColor : Rules.TileTypeOverlaySelectedEmptyColor;
				else if (tile.Count > 0)
					continue;
				else
					color = Rules.TileTypeOverlayUnselectedEmptyColor;
				// One tile is one unit of ship space.
				App.Graphics.SetToMaterial(icon);
				App.Graphics.Draw(new Quad(Rect.CenteredOn(tile.Center, new Vector2(1f, 1f)), icon.VertexColor * color, icon.UVRect));
			}
		}

		/// <summary>
		/// Writes the count (and the change on its way) over each tile that holds or expects
		/// resources. Each tile keeps its own text renderer, and those of tiles no longer shown are
		/// released.
		/// </summary>
		private void DrawTileCountOverlays(List<TileOverlayInfo> tiles)
		{
			// Starts with every cached centre as unused, crosses off each tile drawn this frame,
			// and disposes the rest. Tiles with zero count and zero delta are not drawn, so they
			// lose their renderers.
			using (TempHashSet<Vector2> unused = TempHashSet<Vector2>.Alloc(_tileCountRenderers.Keys))
			{
				foreach (TileOverlayInfo tile in tiles)
				{
					if (tile.Count == 0 && tile.RequestDelta == 0)
						continue;
					if (!_tileCountRenderers.TryGetValue(tile.Center, out TileCountRenderer tr))
					{
						tr = new TileCountRenderer(Rules);
						_tileCountRenderers.Add(tile.Center, tr);
					}
					unused.Remove(tile.Center);
					// Text is placed at the tile centre plus the configured offset, in ship space.
					using (App.Graphics.PushTransformMultiply(Matrix.Translation(tile.Center + Rules.TileCountTextOffset)))
					{
						tr.Draw(tile.Count, tile.RequestDelta, Color.White);
					}
				}
				foreach (Vector2 center in unused)
				{
					_tileCountRenderers[center].Dispose();
					_tileCountRenderers.Remove(center);
				}
			}
		}

		/// <summary>
		/// The scheduled-transfer line from one ship-space point to another, scrolling towards the
		/// destination.
		/// </summary>
		private void DrawDashedLine(Vector2 from, Vector2 to, Color color)
		{
			// Dash scale grows with the square root of the camera scale, e.g. 4 gives 2, and the
			// scroll offset is time × speed × that scale, so the dashes scroll in proportion to
			// their size.
			float scale = Mathx.Sqrt(Sim.Camera.UniformScale);
			Rules.ResourceTransferLine.Draw(from, to, color, scale, (float)App.Clock.Time * Rules.MoveResourcesCursorLineSpeed * scale, true, true, true);
		}

		private void SuppressRoofs(Ship ship)
		{
			// Roofs are turned off only for ships of the same player index as the overlay ship.
			if (ship != null && ship.Metadata.PlayerIndex == _overlayShip.Metadata.PlayerIndex)
				Sim.Rendering.ForceShowRoofs = false;
		}

		/// <summary>
		/// Lazily yields displayed jobs for the overlay ship that carry stackable types and have it
		/// as sink or source, optionally only manual ones. The menu callers get the last overlay
		/// ship, not _ship.
		/// </summary>
		IEnumerable<ResourceTransferJob> GetAllTransferJobs(bool manualOnly = false)
		{
			foreach (ResourceTransferJob transferJob in ResourceTransferJob.GetTransferJobsFor(_overlayShip, MPValueType.Displayed))
			{
				if (manualOnly && !transferJob.IsManual)
					continue;
				if (!transferJob.ResourceTypeRules.IsStackable)
					continue;
				if (transferJob.Sink.Ship != _overlayShip && transferJob.Source?.Ship != _overlayShip)
					continue;
				yield return transferJob;
			}
		}

		/// <summary>
		/// Creates a button for each newly visible consumer, updates every visible one, and removes
		/// those no longer visible. New buttons go at index 0 of the root's children, and each is
		/// given this toolbox's colour scale so it fades with it.
		/// </summary>
		private void UpdateConsumptionToggleButtons(Dictionary<BaseResourceStorage, ResourceConsumer> consumers)
		{
			using (TempHashSet<ResourceConsumer> oldButtons = TempHashSet<ResourceConsumer>.Alloc(_consumptionToggleButtons.Keys))
			{
				foreach (ResourceConsumer consumer in consumers.Values)
				{
					if (!_consumptionToggleButtons.TryGetValue(consumer, out ConsumptionToggleButton btn))
					{
						btn = new ConsumptionToggleButton(consumer);
						Game.Gui.RootWidget.Children.Insert(0, btn);
						_consumptionToggleButtons.Add(consumer, btn);
					}
					// Typed grids use their inset overlay rect; other storages must have a UI tile
					// rect.
					Rect storageRect = consumer.Storage is TypedResourceGrid trg ? GridOverlayInfo.GetOverlayRect(trg) : consumer.Storage.UITileRect.Value;
					btn.Update(base.RenderSettings.ColorScale, storageRect);
					oldButtons.Remove(consumer);
				}
				foreach (ResourceConsumer consumer in oldButtons)
				{
					ConsumptionToggleButton btn = _consumptionToggleButtons[consumer];
					Game.Gui.RootWidget.Children.Remove(btn);
					_consumptionToggleButtons.Remove(consumer);
				}
			}
		}

		/// <summary>
		/// Same reconciliation as for consumption buttons, keyed by supplier storage.
		/// </summary>
		private void UpdateSupplyToggleButtons(List<BaseResourceStorage> suppliers)
		{
			using (TempHashSet<BaseResourceStorage> oldButtons = TempHashSet<BaseResourceStorage>.Alloc(_supplyToggleButtons.Keys))
			{
				foreach (BaseResourceStorage storage in suppliers)
				{
					if (!_supplyToggleButtons.TryGetValue(storage, out SupplyToggleButton btn))
					{
						btn = new SupplyToggleButton(storage);
						Game.Gui.RootWidget.Children.Insert(0, btn);
						_supplyToggleButtons.Add(storage, btn);
					}
					Rect storageRect = storage is TypedResourceGrid trg ? GridOverlayInfo.GetOverlayRect(trg) : storage.UITileRect.Value;
					btn.Update(base.RenderSettings.ColorScale, storageRect);
					oldButtons.Remove(storage);
				}
				foreach (BaseResourceStorage storage in oldButtons)
				{
					SupplyToggleButton btn = _supplyToggleButtons[storage];
					Game.Gui.RootWidget.Children.Remove(btn);
					_supplyToggleButtons.Remove(storage);
				}
			}
		}

		private void OnCloseClicked(object sender, EventArgs e)
		{
			SelfActive = false;
		}

		/// <summary>
		/// Applies the latest undo only if it still applies; otherwise the click does nothing and
		/// the history is untouched.
		/// </summary>
		private void OnUndoClicked(object sender, EventArgs e)
		{
			if (_ship != null && this._ship.ResourcesHistory.HasUndo)
			{
				var undo = this._ship.ResourcesHistory.LatestUndo;
				if (undo.CanApply())
					DoHistoryStep(undo, this._ship.ResourcesHistory.PerformUndo);
			}
		}

		private void OnRedoClicked(object sender, EventArgs e)
		{
			if (_ship != null && this._ship.ResourcesHistory.HasRedo)
			{
				var redo = this._ship.ResourcesHistory.LatestRedo;
				if (redo.CanApply())
					DoHistoryStep(redo, this._ship.ResourcesHistory.PerformRedo);
			}
		}

		/// <summary>
		/// Keeps the step retained while it runs. It plays the set or clear sound depending on
		/// whether the step adds, then selects the supply tool if the step changed any supplier
		/// targets and deselects it otherwise.
		/// </summary>
		private void DoHistoryStep(ResourcesUpdateInfo rui, Action performStep)
		{
			using (rui.Retain())
			{
				performStep();
				if (rui.IsAdditive)
					App.Audio.Play(Rules.SetResourceTypeSound, AudioGroups.Interface, false);
				else
					App.Audio.Play(Rules.ClearResourceTypeSound, AudioGroups.Interface, false);

				_supplyToolBtn.IsSelected = rui.SupplierTargetAdds.Count > 0 || rui.SupplierTargetRemoves.Count > 0;
			}
		}

		private void OnSaveClicked(object sender, EventArgs e)
		{
			_ship?.ShowSaveDialog(true);
		}

		/// <summary>
		/// Builds one update that clears the preferred type of every flex tile that has one,
		/// registers it for undo and sends it as input; the clear sound plays even if no tile
		/// changed.
		/// </summary>
		private void OnClearTileTypesClicked(object sender, EventArgs e)
		{
			if (_ship == null)
				return;
			using (ResourcesUpdateInfo rui = ResourcesUpdateInfo.Alloc(_ship))
			{
				foreach (FlexResourceGrid flexGrid in FlexResourceGrid.GetAllOnShip(_ship))
					foreach (FlexResourceGrid.ResourceTile tile in flexGrid)
						if(tile.PreferredResourceType.Displayed != null)
							rui.SetTileType(tile, null);
				_ship.ResourcesHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(rui));
				App.Audio.Play(Rules.ClearResourceTypeSound, AudioGroups.Interface, false);
			}
		}

		/// <summary>
		/// Removes every stored supplier-target pair in one undoable update, converting each part
		/// save data to a PartInfo with the ship's rules.
		/// </summary>
		private void OnClearSupplyTargetsClicked(object sender, EventArgs e)
		{
			if (_ship == null)
				return;
			using (ResourcesUpdateInfo rui = ResourcesUpdateInfo.Alloc(_ship))
			{
				foreach ((PartSaveData from, PartSaveData to) in _ship.Metadata.ResourceSupplierTargets)
				{
					rui.SupplierTargetRemoves.Add(new SupplierTargetChange(
						new PartInfo(from, _ship.Rules),
						new PartInfo(to, _ship.Rules)));
				}
				_ship.ResourcesHistory.RegisterUpdate(rui);
				Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(rui));
				App.Audio.Play(Rules.RemoveSupplyTargetSound, AudioGroups.Interface, false);
			}
		}

		private void OnTransferResourcesClicked(object sender, EventArgs e)
		{
			if (_ship == null)
				return;

			CrewAndResourceTransferWindow.OpenWindow(Game, _ship, null, null);
		}

		/// <summary>
		/// Cancels every manual transfer job touching the overlay ship, one input per job.
		/// </summary>
		private void OnCancelTransfersClicked(object sender, EventArgs e)
		{
			foreach (ResourceTransferJob transferJob in GetAllTransferJobs(true))
			{
				Game.NetManager.EnqueueInput(new MPCancelMoveResourcesInput(transferJob, int.MaxValue));
			}
		}

		/// <summary>
		/// Tool button for one resource type: its name sits at the top and a live count at the
		/// bottom. Selecting or hovering it sets the toolbox's selected or hovered type, and
		/// alt-click opens the eject menu.
		/// </summary>
		private class ResourceButton : ImageListItem
		{
			private readonly ResourcesToolbox _toolbox;
			private readonly ResourceRules _rr;

			private readonly WidgetTextRenderer _countText;

			/// <summary>
			/// Values last written into _countText, so the text is rebuilt only when one of them
			/// changes.
			/// </summary>
			private float _total;
			private float _capacity;
			private float _anticipated;

			public ResourceButton(ResourcesToolbox toolbox, ResourceRules rr)
				: base(rr.Icon, WidgetRules.Instance.ToolButton)
			{
				_toolbox = toolbox;
				_rr = rr;
				Width = 80f;
				Height = 112f;
				// Non-stackable types can never be picked for tiles.
				SelfInputActive = rr.IsStackable;

				StateNormalNineSlice.Flags = NineSliceFlags.Everything;
				StateHighlightedNineSlice.Flags = NineSliceFlags.Everything;
				StatePressedNineSlice.Flags = NineSliceFlags.Everything;
				StateDisabledNineSlice.Flags = NineSliceFlags.Everything;
				SelectedNineSlice.Flags = NineSliceFlags.Everything;
				ImageRectController.InnerRectMode = InnerRectMode.Fixed;
				ImageRectController.InnerRectSize = rr.Icon?.Size ?? Vector2.Zero;
				// Fixed icon size taken from the icon, pushed down 20 units plus a per-type offset
				// below the name text.
				ImageRectController.BorderPadding = new Borders(0f, 20f + rr.IconButtonVerticalOffset, 0f, 0f);
				TextProvider = rr.PluralNameKey ?? rr.NameKey;
				ToolTips.Text = " ";
				ToolTips.InputDisabledText = " ";
				StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				StateNormalTextRenderer.FontSize = 12;
				StateNormalTextRenderer.HAlignment = HAlignment.Center;
				StateNormalTextRenderer.VAlignment = VAlignment.Top;
				StateNormalTextRenderer.OversizeMode = OversizeMode.Downsize;
				StateNormalTextRenderer.RectProvider = StateNormalNineSlice;
				StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				StateHighlightedTextRenderer.FontSize = 12;
				StateHighlightedTextRenderer.HAlignment = HAlignment.Center;
				StateHighlightedTextRenderer.VAlignment = VAlignment.Top;
				StateHighlightedTextRenderer.OversizeMode = OversizeMode.Downsize;
				StateHighlightedTextRenderer.RectProvider = StateHighlightedNineSlice;
				StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				StatePressedTextRenderer.FontSize = 12;
				StatePressedTextRenderer.HAlignment = HAlignment.Center;
				StatePressedTextRenderer.VAlignment = VAlignment.Top;
				StatePressedTextRenderer.OversizeMode = OversizeMode.Downsize;
				StatePressedTextRenderer.RectProvider = StatePressedNineSlice;
				StateDisabledTextRenderer.CopySettingsFrom(StateNormalTextRenderer);
				StateDisabledTextRenderer.RectProvider = StateDisabledNineSlice;
				SelectedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
				SelectedTextRenderer.FontSize = 12;
				SelectedTextRenderer.HAlignment = HAlignment.Center;
				SelectedTextRenderer.VAlignment = VAlignment.Top;
				SelectedTextRenderer.OversizeMode = OversizeMode.Downsize;
				SelectedTextRenderer.RectProvider = SelectedNineSlice;
				SelectionController.EnableDeselect = true;
				SelectionController.DeselectWhenDeactivated = true;

				// Tooltip text is built each time it is about to show, so the value text reflects
				// the current Sim; the input-disabled variant has no NameKey argument.
				ToolTips.AboutToBeDisplayed += delegate
				{
					string tooltipValue = rr.GetTooltipValueText(toolbox.Sim);
					ToolTips.Text = Strings.FormatText("ResourcesBox/SetTypeTipFmt", rr.PluralNameKey ?? rr.NameKey, rr.DescriptionKey, rr.NameKey, tooltipValue);
					ToolTips.InputDisabledText = Strings.FormatText("ResourcesBox/TypeTipFmt", rr.PluralNameKey ?? rr.NameKey, rr.DescriptionKey, tooltipValue);
				};

				// Count text shares the normal state's rect and copies its settings, then
				// overrides size, bottom alignment and XML formatting so the gray, s12 and bad
				// tags in Update render.
				_countText = new WidgetTextRenderer(StateNormalTextRenderer.RectProvider);
				_countText.CopySettingsFrom(StateNormalTextRenderer);
				_countText.FontSize = 20;
				_countText.VAlignment = VAlignment.Bottom;
				_countText.XmlFormatting = true;
				_countText.Font = WidgetRules.Instance.ShadowFont;
				_countText.Color = WidgetRules.Instance.GoodTextColor;
				_countText.OversizeMode = OversizeMode.Shrink;
				Components.Add(_countText);

				Selected += OnSelected;
				Deselected += OnDeselected;
				MouseEntered += OnMouseEntered;
				MouseLeft += OnMouseLeft;
				ConfigureAltClick(Inputs.General.UIAltClick, OnRightClicked, WidgetRules.Instance.RightClickCursor, false);
			}

			/// <summary>
			/// Visibility and input are decided in order: hide when show-all is off and the ship
			/// has neither capacity nor stock; otherwise stay visible but disabled under the supply
			/// tool or a resource lock, and enabled only for stackable types in the remaining case.
			/// </summary>
			public void Update()
			{
				if (!Settings.ShowAllResourceTypes && _toolbox._ship.Resources.GetCapacityTotal(_rr.ID, true, false) <= 0 && _toolbox._ship.Resources.GetResourceTotal(_rr.ID) <= 0)
				{
					SelfActive = false;
				}
				else if(_toolbox.Game.Gui.GetSelectionState() is SupplyChainState)
				{
					//while the supply tool is selected, all resource type tools are disabled because they're unnecessary
					SelfActive = true;
					SelfInputActive = false;
				}
				else if (_toolbox.Game.Mode.IsResourceLocked(_rr))
				{
					SelfActive = true;
					SelfInputActive = false;
				}
				else
				{
					// Non-stackable types stay visible but input-disabled in the normal case.
					SelfActive = true;
					SelfInputActive = _rr.IsStackable;
				}

				if (SelfActive)
				{
					// Raw quantities are divided for display, e.g. 2500 with a divisor of 1000
					// shows as 2.5 in the type's format.
					float total = _toolbox._ship.Resources.GetResourceTotal(_rr.ID) / _rr.QuantityDisplayDivisor;
					float capacity = _toolbox._ship.Resources.GetCapacityTotal(_rr.ID) / _rr.QuantityDisplayDivisor;
					float anticipated = _toolbox._ship.Resources.GetResourceNetAnticipated(_rr.ID, MPValueType.Displayed) / _rr.QuantityDisplayDivisor;
					if (total != _total || capacity != _capacity || anticipated != _anticipated)
					{
						string anticipatedText = anticipated.ToString(_rr.QuantityDisplayFormat);
						string totalText = total.ToString(_rr.QuantityDisplayFormat);
						string capacityText = capacity.ToString(_rr.QuantityDisplayFormat);
						if (_toolbox._ship.Metadata.HasResourceLimit(_rr.ID, MPValueType.Displayed))
						{
							// An asterisk on the capacity marks that the ship has a limit for this
							// type.
							capacityText += "*";
						}
						// Example: total 12, anticipated 3, capacity 40 gives "12" over a gray "+3
						// /40". With anticipated -3 the "-3" is shown in the bad style, and with 0
						// only "/40" appears.
						if (anticipated > 0f)
							_countText.Text = $"{totalText}\n<gray><s12><regular>+{anticipatedText}</regular> /{capacityText}</s12></gray>";
						else if (anticipated < 0f)
							_countText.Text = $"{totalText}\n<gray><s12><bad>{anticipatedText}</bad> /{capacityText}</s12></gray>";
						else
							_countText.Text = $"{totalText}\n<gray><s12>/{capacityText}</s12></gray>";
						_total = total;
						_capacity = capacity;
						_anticipated = anticipated;
					}
				}
			}

			private void OnSelected(object sender, EventArgs e)
			{
				_toolbox.SelectedResourceType = _rr.ID;
			}

			private void OnDeselected(object sender, EventArgs e)
			{
				// Clears only if this button still owns the value, so an event from one button
				// cannot wipe a value set meanwhile by another.
				if (_toolbox.SelectedResourceType == _rr.ID)
					_toolbox.SelectedResourceType = null;
			}

			private void OnMouseEntered(object sender, EventArgs e)
			{
				_toolbox.HoveredResourceType = _rr.ID;
			}

			private void OnMouseLeft(object sender, EventArgs e)
			{
				// Same rule for hover: if another button was entered before this one reports
				// leaving, its value survives.
				if (_toolbox.HoveredResourceType == _rr.ID)
					_toolbox.HoveredResourceType = null;
			}

			/// <summary>
			/// Eject menu, with items enabled from the ship's totals when it opens; Eject excess
			/// needs the total to be above the confirmed desired amount.
			/// </summary>
			private void OnRightClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				int total = ship.Resources.GetResourceTotal(_rr.ID, true, false, false, true);
				int desired = ship.Resources.GetDesired(_rr.ID, MPValueType.Confirmed);
				ContextMenu contextMenu = new ContextMenu();
				MenuItem ejectSome = contextMenu.AddItem(Strings.KeyString("ResourcesBox/EjectSome"), null, OnEjectSomeClicked);
				ejectSome.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/EjectSomeTip");
				ejectSome.SelfInputActive = total > 0;
				MenuItem ejectAll = contextMenu.AddItem(Strings.KeyString("ResourcesBox/EjectAll"), null, OnEjectAllClicked);
				ejectAll.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/EjectAllTip");
				ejectAll.SelfInputActive = total > 0;
				MenuItem ejectExcess = contextMenu.AddItem(Strings.KeyString("ResourcesBox/EjectExcess"), null, OnEjectExcessClicked);
				ejectExcess.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/EjectExcessTip");
				ejectExcess.SelfInputActive = total > 0 && total > desired;
				contextMenu.ShowNear(Root, ScreenRect, Corner.BottomLeft, Corner.TopLeft);
			}

			/// <summary>
			/// Async: the dialog is awaited, and the amount is then re-clamped to the current
			/// stock, which can change while the dialog is open. Nothing is ejected once the
			/// toolbox no longer has a ship in this Sim.
			/// </summary>
			private async void OnEjectSomeClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				int count = ship.Resources.GetResourceTotal(_rr.ID, true, false, false, true);
				int cap = ship.Resources.GetCapacityTotal(_rr.ID);
				string message = Strings.FormatText("ResourcesBox/EjectSomeDialogFmt", _rr.TextIconXml, _rr.PluralNameKey ?? _rr.NameKey, count, cap);
				// Accepts only whole numbers from 1 up to the stock when the dialog opened, e.g.
				// with 7 in stock "7" passes, "8" and "0" fail.
				bool TextEntryIsValid(string str) => int.TryParse(str, out var amount) && amount > 0 && amount <= count;
				var dialog = new TwoButtonTextEntryDialog(message, "", null, null, TextEntryIsValid);
				dialog.TextEditField.TextEditController.CharFilter = CharFilters.UnsignedInteger;
				await App.Director.PushState(dialog);
				if (dialog.Text is not null && TextEntryIsValid(dialog.Text) && int.TryParse(dialog.Text, out var amount))
				{
					if (_toolbox._ship?.Sim == _toolbox.Sim)
					{
						count = ship.Resources.GetResourceTotal(_rr.ID, true, false, false, true);
						amount = Mathx.Min(amount, count);
						EjectResources(ship, amount);
					}
				}
			}

			private void OnEjectAllClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				int count = ship.Resources.GetResourceTotal(_rr.ID, true, false, false, true);
				if (count <= 0)
					return;
				EjectResources(ship, count);
			}

			/// <summary>
			/// Ejects only the part above the desired amount, e.g. 30 held with 20 desired ejects
			/// 10.
			/// </summary>
			private void OnEjectExcessClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				int total = ship.Resources.GetResourceTotal(_rr.ID, true, false, false, true);
				int desired = ship.Resources.GetDesired(_rr.ID, MPValueType.Confirmed);
				if (total <= 0 || total <= desired)
					return;
				EjectResources(ship, total - desired);
			}

			/// <summary>
			/// Greedy over the available sources: each gives the smaller of its amount and what
			/// remains, moved to the nearest contiguous airlock with a new local job id. Example:
			/// 10 wanted from (A,6) and (B,8) moves 6 and 4; if A has no airlock, B gives 8 and the
			/// remaining 2 bring up the failure dialog.
			/// </summary>
			private void EjectResources(Ship ship, int amount)
			{
				if (amount <= 0)
					return;
				using (TempList<(IResourceSource, int)> sources = TempList<(IResourceSource, int)>.Alloc())
				{
					ship.Resources.GetAllAvailableResourceSources(_rr.ID, MPValueType.Displayed, sources, true);
					for (int index = 0; index < sources.Count && amount > 0; index++)
					{
						(IResourceSource source, int sourceAmount) = sources[index];
						int transferStep = Mathx.Min(sourceAmount, amount);
						if (transferStep <= 0)
							continue;
						// Sources on a tile look up the airlock from that tile's location; others
						// look it up from their part.
						Airlock airlock = source.TileRect is IntRect tileRect ? Airlock.GetNearestContiguousWith(source.Ship, tileRect.Location) : Airlock.GetNearestContiguousWith(source.Part);
						if (airlock == null)
							continue;
						_toolbox.Game.NetManager.EnqueueInput(new MPMoveResourcesInput(source, airlock, transferStep, ship.Jobs.AllocLocalJobID()));
						amount -= transferStep;
					}
					if (amount > 0)
						// couldn't eject everything
						OneButtonDialog.Show(Strings.GetText("ResourcesBox/EjectFailed"));
				}
			}
		}

		/// <summary>
		/// Outline rect of one storage in ship space, with two nullable flags: null means the
		/// storage has no such toggle, which falls through to the supply or plain highlight.
		/// </summary>
		private readonly struct GridOverlayInfo
		{
			public readonly Rect Rect;
			public readonly bool? IsConsuming;
			public readonly bool? IsSupplying;

			public GridOverlayInfo(TypedResourceGrid trg, Dictionary<BaseResourceStorage, ResourceConsumer> shipConsumers)
			{
				Rect = GetOverlayRect(trg);
				// IsConsuming is set only when this storage has a collected toggle-enabled
				// consumer.
				if (shipConsumers.TryGetValue(trg, out ResourceConsumer consumer))
					IsConsuming = consumer.IsConsumptionEnabled.Displayed;
				else
					IsConsuming = null;
				if (trg.Rules.HasSupplyToggle)
					IsSupplying = trg.IsSupplyEnabled.Displayed;
				else
					IsSupplying = null;
			}

			/// <summary>
			/// Flex grids never carry toggles, so they always get the plain highlight.
			/// </summary>
			public GridOverlayInfo(FlexResourceGrid frg)
			{
				Rect = GetOverlayRect(frg);
				IsConsuming = null;
				IsSupplying = null;
			}

			public GridOverlayInfo(BaseResourceStorage storage, Dictionary<BaseResourceStorage, ResourceConsumer> shipConsumers)
			{
				// Requires a UI tile rect; OnDrawOverlays only builds this for suppliers that have
				// one.
				Rect = storage.UITileRect.Value;
				if (shipConsumers.TryGetValue(storage, out ResourceConsumer consumer))
					IsConsuming = consumer.IsConsumptionEnabled.Displayed;
				else
					IsConsuming = null;
				if (storage.Rules.HasSupplyToggle)
					IsSupplying = storage.IsSupplyEnabled.Displayed;
				else
					IsSupplying = null;
			}

			public GridOverlayInfo(Airlock a)
			{
				Rect = a.UITileRect;
				// False rather than null, so airlocks are drawn with the consumption-off frame.
				IsConsuming = false;
				IsSupplying = null;
			}

			/// <summary>
			/// Bounds all tile centres, then grows the box by 0.5 less the inset. With unit tiles,
			/// a 3×2 grid whose centres span 2×1 becomes 3×2 when the inset is zero. At least one
			/// tile is needed, since only tiles set the bound.
			/// </summary>
			public static Rect GetOverlayRect(TypedResourceGrid trg)
			{
				Rect? nullBound = null;
				for (int y = 0; y < trg.GridHeight; y++)
					for (int x = 0; x < trg.GridWidth; x++)
					{
						Rect tileBounds = new Rect(trg[x, y].Center, Vector2.Zero);
						if (nullBound is Rect bound)
							nullBound= Rect.BoundRects(tileBounds, bound);
						else
							nullBound = tileBounds;
					}
				return nullBound!.Value.Inflate(.5f - GameApp.Rules.Game.GameGui.Resources.TypedStorageGridInset);
			}

			/// <summary>
			/// Same bounding as for typed grids, using the flex-grid inset.
			/// </summary>
			public static Rect GetOverlayRect(FlexResourceGrid frg)
			{
				Rect? nullBound = null;
				for (int y = 0; y < frg.GridHeight; y++)
					for (int x = 0; x < frg.GridWidth; x++)
					{
						Rect tileBounds = new Rect(frg[x, y].Center, Vector2.Zero);
						if (nullBound is Rect bound)
							nullBound= Rect.BoundRects(tileBounds, bound);
						else
							nullBound = tileBounds;
					}
				return nullBound!.Value.Inflate(.5f - GameApp.Rules.Game.GameGui.Resources.FlexStorageGridInset);
			}
		}

		/// <summary>
		/// Per-tile snapshot of count, pending change, actual and preferred type and centre, taken
		/// once per frame for drawing.
		/// </summary>
		private readonly struct TileOverlayInfo
		{
			public readonly int Count;
			public readonly int RequestDelta;
			public readonly ID<ResourceRules>? ActualType;
			public readonly ID<ResourceRules>? PreferredType;
			public readonly bool PreferredTypeModifiable;
			public readonly bool AlwaysShowPreferredType;
			public readonly Vector2 Center;

			public TileOverlayInfo(TypedResourceGrid.ResourceTile tile)
			{
				Count = tile.Resources;
				RequestDelta = tile.GetAnticipatedDelta(MPValueType.Displayed);
				ActualType = tile.Grid.ResourceType;
				// A typed tile's type is fixed by its grid; a tile that can hold nothing has no
				// preferred type, so it is skipped when empty.
				PreferredType = tile.MaxResources > 0 ? tile.Grid.ResourceType : null;
				PreferredTypeModifiable = false;
				AlwaysShowPreferredType = false;
				Center = tile.Center;
			}

			public TileOverlayInfo(FlexResourceGrid.ResourceTile tile)
			{
				Count = tile.Resources;
				RequestDelta = tile.GetAnticipatedDelta(MPValueType.Displayed);
				ActualType = tile.ResourceType;
				// A flex tile's preferred type is the displayed value of its settable preference,
				// which may differ from what it holds.
				PreferredType = tile.PreferredResourceType.Displayed;
				PreferredTypeModifiable = true;
				AlwaysShowPreferredType = false;
				Center = tile.Center;
			}

			public TileOverlayInfo(BaseResourceStorage storage)
			{
				Count = storage.Resources;
				RequestDelta = storage.GetAnticipatedDelta(MPValueType.Displayed);
				ActualType = storage.ResourceType;
				PreferredType = storage.ResourceType;
				PreferredTypeModifiable = false;
				AlwaysShowPreferredType = true;
				// Single-tile storages are centred on their UI tile rect.
				Center = storage.UITileRect.Value.Center;
			}
		}

		/// <summary>
		/// Owns one text renderer for one tile and rebuilds its text only when the count or delta
		/// changes; the font scale is re-applied every draw to follow the global UI scale.
		/// </summary>
		private class TileCountRenderer : IDisposable
		{
			private readonly TextRenderer _tr;
			private int _count;
			private int _delta;

			public TileCountRenderer(ResourceGuiRules rules)
			{
				_tr = new TextRenderer("", IntVector2.Zero, PerformanceMode.TransientData);
				_tr.Font = WidgetRules.Instance.ShadowFont;
				_tr.FontSize = rules.TileCountTextFontSize;
				_tr.Color = rules.TileCountTextColor;
				_tr.HAlignment = rules.TileCountTextHAlignment;
				_tr.VAlignment = rules.TileCountTextVAlignment;
				_tr.XmlFormatting = true;
			}

			public void Dispose() => _tr.Dispose();

			public void Draw(int count, int delta, Color colorFactor)
			{
				_tr.FontScale = GuiRoot.GlobalUIScale;
				if (count != _count || delta != _delta)
				{
					_count = count;
					_delta = delta;
					// Example: count 5 with delta +2 uses the increase format (5, 2), count 0 with
					// +2 uses the zero-increase format (2), and count 5 with delta -2 uses the
					// decrease format with (5, 2); with no delta only the count is shown.
					if (delta > 0)
					{
						if (count > 0)
							_tr.Text = string.Format(GameApp.Rules.Game.GameGui.Resources.TileCountIncreaseFmt, count, delta);
						else
							_tr.Text = string.Format(GameApp.Rules.Game.GameGui.Resources.TileCountZeroIncreaseFmt, delta);
					}
					else if (delta < 0)
					{
						_tr.Text = string.Format(GameApp.Rules.Game.GameGui.Resources.TileCountDecreaseFmt, count, Mathx.Abs(delta));
					}
					else
						_tr.Text = count.ToString();
				}
				_tr.Draw(colorFactor);
			}
		}
	}
}
