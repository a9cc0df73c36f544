/*
 * Builds the ship command card at the bottom-left of the game HUD. It holds a grid of command
 * buttons, a scrolling strip of ship logo buttons, an info panel for one ship, and a hamburger
 * menu of ship actions. The constructor creates every widget once. After that, OnUpdatingUIState
 * runs before each input pass while the card is active: it gathers the ships to show, syncs the
 * logo strip, fills or hides the info panel, and counts selected, commandable and
 * command-executable ships to set which buttons and menu items show and which accept input.
 * Actions read the player's current selection, and most of them act by enqueueing multiplayer
 * inputs on the game's net manager. State kept between passes is the ship-to-button map and the
 * cached stat values, and deactivating the card clears the map.
 */
using Garvetix.Game;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Graphics;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Dialogs;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components;
using Halfling.Input;
using Garvetix.Game.SelectionStates;

namespace Garvetix.Game.Gui
{
	class ShipsCard : BaseCommandCard
	{
		readonly LayoutBox _commandsBox;
		/// <summary>
		/// Selectable command buttons; each one is paired with a selection state object in the game
		/// GUI and shares the state selection manager.
		/// </summary>
		readonly ImageListItem _directControlBtn, _moveBtn, _rotateBtn, _strafeBtn, _attackBtn;
		/// <summary>
		/// Plain click buttons that hold no selection state: halt sends inputs directly, and
		/// formation opens the formations popup.
		/// </summary>
		readonly ImageButton _formationBtn, _haltBtn;
		/// <summary>
		/// Faded filler button with input disabled, shown only when the count of laid-out command
		/// buttons is odd.
		/// </summary>
		readonly Button _extraCmdBtn;
		readonly ScrollBox _shipsBox;
		/// <summary>
		/// One logo button per displayed ship. UpdateShipIcons adds and removes entries to match
		/// the current display list, and OnDeactivated empties it.
		/// </summary>
		readonly Dictionary<Ship, ShipLogoButton> _shipButtons = new Dictionary<Ship, ShipLogoButton>();
		/// <summary>
		/// Extra width for the ships box, recomputed in UpdateShipIcons from the button count so
		/// the box grows with the strip.
		/// </summary>
		readonly SimpleDesiredSizeProvider _shipsBoxDesiredSizeProvider = new SimpleDesiredSizeProvider();

		readonly SimpleBox _infoBox;
		/// <summary>
		/// The two control-room alert labels sit at the same spot as the stat labels.
		/// UpdateForSingleShip shows at most one of the alerts, and only when the stats are hidden.
		/// </summary>
		readonly Label _shipName, _shipWeight, _shipCrew, _shipValue, _shipSpeed,
			_noControlRoom, _controlRoomNotOperational;
		/// <summary>
		/// Formation order number (1 to 5) mapped to its radio item, so UpdateShipMenu can tick the
		/// orders held by the selected ships.
		/// </summary>
		readonly Dictionary<int, MenuToggleItem> _formationOrderItems = new Dictionary<int, MenuToggleItem>();

		/// <summary>
		/// Last values written to the stat labels, so a label's text is only reformatted when its
		/// value changes. MinValue makes the first real value always differ and be written.
		/// </summary>
		float _prevMass = float.MinValue;
		int _prevCrew = int.MinValue, _prevValue = int.MinValue;
		float _prevSpeed = float.MinValue;


		public ImageListItem DirectControlBtn => _directControlBtn;

		public MenuCategory Menu { get; }
		public MenuItem EditInfoButton { get; }
		public MenuItem SaveButton { get; }
		public MenuSubCategory ShipDirectionMenu { get; }
		public MenuSubCategory FormationOrderMenu { get; }
		public MenuSubCategory ScreenshotMenu { get; }
		public MenuItem DestructButton { get; }
		public MenuItem AbandonButton { get; }
		public MenuItem TransferCrewOrResourcesButton { get; }
		public MenuItem ResetDefaultsButton { get; }

		/// <summary>
		/// Backed by the direct-control button's own selection flag rather than by a separate
		/// field.
		/// </summary>
		public bool DirectControlEnabled
		{
			get => _directControlBtn.IsSelected;
			set => _directControlBtn.IsSelected = value;
		}

		public ShipsCard(GameRoot game, GameGui gameGui, IRectProvider bounds) : base(game)
		{
			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			// With a bottom-left anchor and height 119, Y = -129 puts the card's bottom edge 10 px
			// above the bottom (-129 + 119 = -10).
			Y = -129;
			Height = 119;
			AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			AutoSize.Bounds = bounds;
			AutoSize.MinWidth = 230;
			DockedChildren.BorderPadding = new Borders(5, 0, 34, 0);
			DockedChildren.RemainderPadding = new Borders(10, 0, 10, 0);


			_commandsBox = new LayoutBox();
			_commandsBox.NineSlice.Flags = NineSliceFlags.None;
			_commandsBox.DockMode = DockMode.Left;
			// Buttons tile top-down and wrap into new columns, and the box is docked left, so
			// adding command buttons widens it.
			_commandsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVerticalWrap;
			_commandsBox.Children.BorderPadding = new Borders(0, 5, 10, 5);
			_commandsBox.Children.WidgetPadding = new Vector2(5, 5);
			_commandsBox.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_commandsBox.ToolTipDisplay = gameGui.ToolTipLabelAbove;
			DockedChildren.Add(_commandsBox);

			_directControlBtn = new ImageListItem(Rules.DirectControlOffIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_directControlBtn.ToolTips.TextProvider = Strings.KeyString("Hud/DirectControlTip");
			_directControlBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectSingleShip");
			_directControlBtn.Hotkey = Inputs.Game.DirectControlToggle;
			_directControlBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			// Unlike the other selectable buttons, direct control stays selected when the button
			// is deactivated. UpdateCommandButtons clears it explicitly once it can no longer take
			// input.
			_directControlBtn.SelectionController.DeselectWhenDeactivated = false;
			_directControlBtn.SelectionController.EnableDeselect = true;
			_commandsBox.AddChild(_directControlBtn);
			gameGui.SelectionStates.Add(_directControlBtn, new DirectControlState(Game));
			// Swaps the icon to match the on/off state on every selection change. When the button
			// can't take input, the disabled shader is set again after the sprite copy.
			_directControlBtn.SelectionChanged += (a, b) =>
			{
				if (_directControlBtn.IsSelected)
					_directControlBtn.ImageSprite.CopySpriteFrom(Rules.DirectControlOnIcon);
				else
					_directControlBtn.ImageSprite.CopySpriteFrom(Rules.DirectControlOffIcon);
				if (!_directControlBtn.SelfInputActive)
					_directControlBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};

			_moveBtn = new ImageListItem(Rules.MoveIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_moveBtn.ToolTips.TextProvider = Strings.KeyString("Hud/MoveTip");
			_moveBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_moveBtn.Hotkey = Inputs.Game.Move;
			_moveBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_moveBtn.SelectionController.DeselectWhenDeactivated = true;
			_moveBtn.SelectionController.EnableDeselect = true;
			// The hotkey triggers the button like a click instead of following the key's held
			// state.
			_moveBtn.ClickController.HotkeyMode = ClickMode.Click;
			_commandsBox.AddChild(_moveBtn);
			gameGui.SelectionStates.Add(_moveBtn, new MoveCommandState(Game));

			_attackBtn = new ImageListItem(Rules.AttackIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_attackBtn.ToolTips.TextProvider = Strings.KeyString("Hud/AttackTip");
			_attackBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_attackBtn.Hotkey = Inputs.Game.Attack;
			_attackBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_attackBtn.SelectionController.DeselectWhenDeactivated = true;
			_attackBtn.SelectionController.EnableDeselect = true;
			_attackBtn.ClickController.HotkeyMode = ClickMode.Click;
			_commandsBox.AddChild(_attackBtn);
			gameGui.SelectionStates.Add(_attackBtn, new AttackCommandState(Game));

			_rotateBtn = new ImageListItem(Rules.RotateIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_rotateBtn.ToolTips.TextProvider = Strings.KeyString("Hud/RotateTip");
			_rotateBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_rotateBtn.Hotkey = Inputs.Game.Rotate;
			_rotateBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_rotateBtn.SelectionController.DeselectWhenDeactivated = true;
			_rotateBtn.SelectionController.EnableDeselect = true;
			_rotateBtn.ClickController.HotkeyMode = ClickMode.Click;
			_commandsBox.AddChild(_rotateBtn);
			gameGui.SelectionStates.Add(_rotateBtn, new RotateCommandState(Game));

			_haltBtn = new ImageButton(Rules.HaltIcon, ShipGui.SHIP_BUTTON);
			_haltBtn.ToolTips.TextProvider = Strings.KeyString("Hud/HaltTip");
			_haltBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/NoCommandsToCancel");
			_haltBtn.Hotkey = Inputs.Game.Halt;
			_haltBtn.ClickController.HotkeyMode = ClickMode.Click;
			// Halt has no selection state; each click goes straight to OnHaltClicked.
			_haltBtn.Clicked += OnHaltClicked;
			_commandsBox.AddChild(_haltBtn);

			_strafeBtn = new ImageListItem(Rules.StrafeIcon, ShipGui.SELECTABLE_SHIP_BUTTON);
			_strafeBtn.ToolTips.TextProvider = Strings.KeyString("Hud/StrafeTip");
			_strafeBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_strafeBtn.Hotkey = Inputs.Game.Strafe;
			_strafeBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_strafeBtn.SelectionController.DeselectWhenDeactivated = true;
			_strafeBtn.SelectionController.EnableDeselect = true;
			_strafeBtn.ClickController.HotkeyMode = ClickMode.Click;
			_commandsBox.AddChild(_strafeBtn);
			gameGui.SelectionStates.Add(_strafeBtn, new StrafeCommandState(Game));

			var formationsBox = new FormationsBox(game, gameGui);
			// The formations popup is registered as an indicator blocker with the game GUI.
			gameGui.IndicatorBlockers.Add(formationsBox);

			_formationBtn = new ImageButton(Rules.FormationIcon, ShipGui.SHIP_BUTTON);
			_formationBtn.ToolTips.TextProvider = Strings.KeyString("Hud/FormationTip");
			_formationBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectMultipleShips");
			_formationBtn.ToolTipDisplay = gameGui.ToolTipDisplay;
			_commandsBox.AddChild(_formationBtn);

			// Keeps the popup placed relative to the formation button's corners, 10 px up, with
			// its size kept within the auto-size bounds.
			var formationsBoxRectController = new WidgetRelativeRectController(_formationBtn);
			formationsBoxRectController.RestrictAutoSizeBounds = true;
			formationsBoxRectController.SourceCorner = Corner.TopLeft;
			formationsBoxRectController.TargetCorner = Corner.BottomRight;
			formationsBoxRectController.PositionOffset = new Vector2(0, -10);
			formationsBox.Components.Add(formationsBoxRectController);

			// The formation button toggles the popup. A click outside closes it, and clicks inside
			// neither open nor close it.
			var formationsMouseFocusController = new WidgetMenuFocusController(new FocusedWidgetManager(), formationsBox.Children);
			formationsMouseFocusController.ToggleTrigger = _formationBtn;
			formationsMouseFocusController.EnableClickInsideToFocus = false;
			formationsMouseFocusController.EnableClickOutsideToDefocus = true;
			formationsMouseFocusController.EnableClickInsideToDefocus = false;
			formationsMouseFocusController.EnableChainedWidgetChecking = true;
			_formationBtn.Components.Add(formationsMouseFocusController);

			var formationsDropTargetController = new WidgetDropTargetController(formationsMouseFocusController);
			formationsDropTargetController.DropTarget = formationsBox;
			_formationBtn.Components.Add(formationsDropTargetController);

			CreatePartCommandButtons(gameGui, _commandsBox, true);
			// Orders all command buttons, including the part buttons just created, by an integer
			// in UserData. Widgets without one sort as 0.
			_commandsBox.Children.Sort((w1, w2) => ((w1.UserData as int?) ?? 0).CompareTo((w2.UserData as int?) ?? 0));

			// Added after the sort so the filler always stays last in the grid.
			_extraCmdBtn = new ImageButton(ShipGui.SHIP_BUTTON);
			_extraCmdBtn.SelfInputActive = false;
			_extraCmdBtn.RenderSettings.ColorScale = new Color(1, 1, 1, 0.25f);
			_commandsBox.AddChild(_extraCmdBtn);


			_shipsBox = new ScrollBox();
			_shipsBox.NineSlice.Flags = NineSliceFlags.None;
			_shipsBox.PercentileRect = new Rect(0, 0, 100, 100);
			_shipsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
			_shipsBox.Children.BorderPadding = new Borders(0, 10, 0, 10);
			_shipsBox.Children.WidgetPadding = new Vector2(10, 10);
			_shipsBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenNeeded;
			_shipsBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Always;
			_shipsBox.AutoSize.AutoWidthMode = AutoSizeMode.Dynamic;
			// Desired width is the sum of the frame, the docked children and the logo-strip width
			// set in UpdateShipIcons.
			_shipsBox.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add,
				_shipsBox.NineSlice, _shipsBox.DockedChildren, _shipsBoxDesiredSizeProvider);
			AddChild(_shipsBox);


			_infoBox = new SimpleBox();
			// Hidden until UpdateForSingleShip finds exactly one ship to show.
			_infoBox.SelfActive = false;
			_infoBox.NineSlice.Flags = NineSliceFlags.None;
			_infoBox.DockMode = DockMode.Right;
			_infoBox.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_infoBox.AutoSize.WidthPadding = 10;
			DockedChildren.Add(_infoBox);

			_shipName = new Label();
			_shipName.Location = new Vector2(0, 12);
			_shipName.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_shipName.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_shipName.ToolTips.TextProvider = Strings.KeyString("Hud/ClickToEdit");
			_shipName.TextRenderer.HAlignment = HAlignment.Left;
			_shipName.TextRenderer.VAlignment = VAlignment.Top;
			_shipName.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_shipName.TextRenderer.FontSize = 20;
			_shipName.TextRenderer.FontStyle = FontStyle.Bold;
			// Clicking the name goes through the same handler as the Edit Info menu item, so it
			// only works when that item is active.
			_shipName.ConfigureAltClick(Inputs.General.UIClick, OnEditInfoClicked);
			_infoBox.AddChild(_shipName);

			_shipWeight = new Label();
			_shipWeight.Location = new Vector2(0, 42);
			_shipWeight.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_shipWeight.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_shipWeight.ToolTips.TextProvider = Strings.KeyString("Hud/ShipWeightTip");
			_shipWeight.TextRenderer.HAlignment = HAlignment.Left;
			_shipWeight.TextRenderer.VAlignment = VAlignment.Top;
			_shipWeight.TextRenderer.XmlFormatting = true;
			_shipWeight.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_shipWeight.TextRenderer.FontSize = 12;
			_infoBox.AddChild(_shipWeight);

			_shipCrew = new Label();
			_shipCrew.Location = new Vector2(0, 58);
			_shipCrew.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_shipCrew.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_shipCrew.ToolTips.TextProvider = Strings.KeyString("Hud/ShipCrewTip");
			_shipCrew.TextRenderer.HAlignment = HAlignment.Left;
			_shipCrew.TextRenderer.VAlignment = VAlignment.Top;
			_shipCrew.TextRenderer.XmlFormatting = true;
			_shipCrew.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_shipCrew.TextRenderer.FontSize = 12;
			_infoBox.AddChild(_shipCrew);

			_shipValue = new Label();
			_shipValue.Location = new Vector2(0, 74);
			_shipValue.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_shipValue.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_shipValue.ToolTips.TextProvider = Strings.KeyString("Hud/ShipValueTip");
			_shipValue.TextRenderer.HAlignment = HAlignment.Left;
			_shipValue.TextRenderer.VAlignment = VAlignment.Top;
			_shipValue.TextRenderer.XmlFormatting = true;
			_shipValue.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_shipValue.TextRenderer.FontSize = 12;
			_infoBox.AddChild(_shipValue);

			_shipSpeed = new Label();
			_shipSpeed.Location = new Vector2(0, 90);
			_shipSpeed.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_shipSpeed.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_shipSpeed.ToolTips.TextProvider = Strings.KeyString("Hud/ShipSpeedTip");
			_shipSpeed.TextRenderer.HAlignment = HAlignment.Left;
			_shipSpeed.TextRenderer.VAlignment = VAlignment.Top;
			_shipSpeed.TextRenderer.XmlFormatting = true;
			_shipSpeed.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_shipSpeed.TextRenderer.FontSize = 12;
			_infoBox.AddChild(_shipSpeed);

			_noControlRoom = new Label();
			_noControlRoom.SelfActive = false;
			// Placed at the same spot as the stat block (42 to 90). Both alerts share it, and the
			// stat labels are hidden whenever an alert shows.
			_noControlRoom.Location = new Vector2(0, 46);
			_noControlRoom.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_noControlRoom.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_noControlRoom.TextProvider = Strings.KeyString("Hud/NoControlRoomAlert");
			_noControlRoom.TextRenderer.HAlignment = HAlignment.Left;
			_noControlRoom.TextRenderer.VAlignment = VAlignment.Top;
			_noControlRoom.TextRenderer.XmlFormatting = true;
			_noControlRoom.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_noControlRoom.TextRenderer.FontSize = 20;
			_infoBox.AddChild(_noControlRoom);

			_controlRoomNotOperational = new Label();
			_controlRoomNotOperational.SelfActive = false;
			_controlRoomNotOperational.Location = new Vector2(0, 46);
			_controlRoomNotOperational.AutoSize.AutoWidthMode = AutoSizeMode.Manual;
			_controlRoomNotOperational.AutoSize.AutoHeightMode = AutoSizeMode.Manual;
			_controlRoomNotOperational.TextProvider = Strings.KeyString("Hud/ControlRoomNotOperationalAlert");
			_controlRoomNotOperational.TextRenderer.HAlignment = HAlignment.Left;
			_controlRoomNotOperational.TextRenderer.VAlignment = VAlignment.Top;
			_controlRoomNotOperational.TextRenderer.XmlFormatting = true;
			_controlRoomNotOperational.TextRenderer.OversizeMode = OversizeMode.Undersize;
			_controlRoomNotOperational.TextRenderer.FontSize = 20;
			_infoBox.AddChild(_controlRoomNotOperational);

			Menu = new MenuCategory(WidgetRules.Instance.HamburgerButton);
			Menu.AnchorRect = AnchorPresets.TopRight;
			// A 24x24 button placed 29 px in from the top-right corner and 5 px down; it is not
			// counted in the card's own auto-size.
			Menu.Rect = new Rect(-29, 5, 24, 24);
			Menu.AutoSize.IgnoreForParentAutoSize = true;
			Menu.MenuBoxRectController.SourceCorner = Corner.TopLeft;
			Menu.MenuBoxRectController.TargetCorner = Corner.BottomRight;
			Components.Add(new WidgetSingleChild<Widget>(NineSlice, Menu));

			EditInfoButton = Menu.AddItem(Strings.KeyString("Hud/EditShipInfo"), null, OnEditInfoClicked);
			EditInfoButton.ToolTips.TextProvider = Strings.KeyString("Hud/EditShipInfoTip");
			SaveButton = Menu.AddItem(Strings.KeyString("Hud/SaveShip"), null, OnSaveClicked);
			SaveButton.ToolTips.TextProvider = Strings.KeyString("Hud/SaveShipTip");
			DestructButton = Menu.AddItem(Strings.KeyString("Hud/SelfDestruct"), null, OnDestructClicked);
			DestructButton.ToolTips.TextProvider = Strings.KeyString("Hud/SelfDestructTip");
			AbandonButton = Menu.AddItem(Strings.KeyString("Hud/AbandonShip"), null, OnAbandonClicked);
			AbandonButton.ToolTips.TextProvider = Strings.KeyString("Hud/AbandonShipTip");
			TransferCrewOrResourcesButton = Menu.AddItem(Strings.KeyString("ResourcesBox/TransferCrewOrResources"), null, OnTransferCrewOrResourcesClicked);
			TransferCrewOrResourcesButton.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/TransferCrewOrResourcesTip");
			ResetDefaultsButton = Menu.AddItem(Strings.KeyString("Hud/ResetDefaults"), null, OnResetDefaultsClicked);
			ResetDefaultsButton.ToolTips.TextProvider = Strings.KeyString("Hud/ResetDefaultsTip");

			ShipDirectionMenu = Menu.AddSubCategory(Strings.KeyString("Hud/FlightDirection"));
			var shipDirectionChooser = new ShipDirectionChooser(game);
			ShipDirectionMenu.MenuBox.AddChild(shipDirectionChooser);

			FormationOrderMenu = Menu.AddSubCategory(Strings.KeyString("Hud/FormationOrder"));
			// Adds five radio items for formation orders 1 to 5.
			for (int i = 1; i <= 5; i++)
			{
				// The loop variable is copied so each click handler captures its own order value
				// and not the shared i.
				int order = i;
				var item = FormationOrderMenu.AddToggleItem(ToggleButton.Style.Radio, Strings.KeyStringFmt("Hud/FormationOrderFmt", order));
				item.Clicked += (a, b) => OnFormationOrderSelected(order);
				_formationOrderItems.Add(order, item);
			}

			ScreenshotMenu = Menu.AddSubCategory(Strings.KeyString("Hud/Screenshot"));
			var screenshotExteriorItem = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotExterior"), null, OnExteriorScreenshotClicked);
			screenshotExteriorItem.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotExteriorTip");
			var screenshotInteriorItem = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotInterior"), null, OnInteriorScreenshotClicked);
			screenshotInteriorItem.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotInteriorTip");
			var screenshotBlueprintsItem = ScreenshotMenu.AddItem(Strings.KeyString("Hud/ScreenshotBlueprints"), null, OnBlueprintScreenshotClicked);
			screenshotBlueprintsItem.ToolTips.TextProvider = Strings.KeyString("Hud/ScreenshotBlueprintsTip");

			var displaySeparator = Menu.AddSeparator();
			var displayCategory = Menu.AddSubCategory(Strings.KeyString("Hud/DisplayShips"));
			// A private selection manager makes the two display items a radio pair, apart from any
			// other menu toggles.
			var displaySelection = new SelectionManager();
			var displaySelectedItem = displayCategory.AddToggleItem(ToggleButton.Style.Radio, Strings.KeyString("Hud/DisplaySelectedShips"));
			displaySelectedItem.SelectionController.SelectionManager = displaySelection;
			// Both items start from the saved setting, and selecting either one writes the setting
			// back.
			displaySelectedItem.IsSelected = !Settings.DisplayAllShips;
			displaySelectedItem.Selected += (a, b) => Settings.DisplayAllShips = false;
			var displayAllItem = displayCategory.AddToggleItem(ToggleButton.Style.Radio, Strings.KeyString("Hud/DisplayAllShips"));
			displayAllItem.SelectionController.SelectionManager = displaySelection;
			displayAllItem.IsSelected = Settings.DisplayAllShips;
			displayAllItem.Selected += (a, b) => Settings.DisplayAllShips = true;

			// Whenever any item is added to the menu box, the display separator and category are
			// raised to the front again, so items added later don't change their place.
			Menu.MenuBox.Children.ChildAdded += (a, b) =>
			{
				Menu.MenuBox.Children.RaiseToFront(displaySeparator);
				Menu.MenuBox.Children.RaiseToFront(displayCategory);
			};

			// Runs the whole card refresh before each input pass while the card is active.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			Deactivated += OnDeactivated;
		}

		/// <summary>
		/// Applies the same rules as GetShipsToDisplay but stops at the first match instead of
		/// building a list: any selected ship, or, in display-all mode, any significant ship of the
		/// local player.
		/// </summary>
		public bool HasShipsToDisplay()
		{
			if (Sim.PlayerInput.SelectedShips.Count > 0)
				return true;

			if (Settings.DisplayAllShips)
			{
				for (int i = 0; i < Sim.Ships.Count; i++)
				{
					var ship = Sim.Ships[i];
					if (ship.IsLocalPlayerShip && ship.IsSignificant)
						return true;
				}
				return false;
			}

			return false;
		}

		/// <summary>
		/// Refresh done in one pass: display list, logo strip, info panel, then menu and button
		/// states from the three counts below.
		/// </summary>
		void OnUpdatingUIState(object sender, EventArgs e)
		{
			using (var ships = TempList<Ship>.Alloc())
			{
				GetShipsToDisplay(ships);
				var singleShip = Sim.PlayerInput.GetSingleSelectedShip();

				// Single-ship mode needs exactly one displayed ship that is also the sole
				// selection. For example, in display-all mode with two own ships and one selected,
				// the list has 2 entries, so names are shown and the info panel is hidden.
				bool displaySingle = ships.Count == 1 && singleShip != null;
				UpdateShipIcons(ships, !displaySingle);
				if (displaySingle)
					UpdateForSingleShip(singleShip);
				else
					UpdateForMultipleShips();

				// Counts range over the selected ships only, even in display-all mode. Commandable
				// ships are those the local player may command, and executable ones are those that
				// can actually carry out commands now.
				int shipCount = 0, commandableShipCount = 0, commandExecutableShipCount = 0;
				foreach (var ship in Sim.PlayerInput.SelectedShips)
				{
					shipCount++;
					if (ship.Commands.IsCommandableByLocalPlayer)
						commandableShipCount++;
					if (ship.Commands.CanExecuteCommandsFromLocalPlayer)
						commandExecutableShipCount++;
				}

				UpdateShipMenu(shipCount, commandableShipCount, commandExecutableShipCount);
				UpdateCommandButtons(shipCount, commandableShipCount, commandExecutableShipCount);
			}
		}

		/// <summary>
		/// Syncs the logo strip with the given list: it drops buttons for ships no longer listed,
		/// creates buttons for new ships, then restyles every button for the current selection.
		/// </summary>
		void UpdateShipIcons(List<Ship> ships, bool showNames)
		{
			using (var shipsToRemove = TempList<Ship>.Alloc())
			{
				foreach (var ship in _shipButtons.Keys)
				{
					if (!ships.Contains(ship))
						shipsToRemove.Add(ship);
				}
				foreach (var ship in shipsToRemove)
				{
					_shipsBox.Children.Remove(_shipButtons[ship]);
					_shipButtons.Remove(ship);
				}


				// Button side length is the card frame height minus 20, floored to a multiple of
				// 2. For example, 119 gives 99, which floors to 98. It is only applied when a
				// button is created.
				float height = (NineSlice.ScreenRect.Height - 20).MultipleFloor(2);
				foreach (var ship in ships)
				{
					if (!_shipButtons.TryGetValue(ship, out var button))
					{
						button = new ShipLogoButton(Game, ship, Settings.GetCurrentPlayerColor);
						button.Height = height;
						button.Width = button.Height;
						button.StateNormalTextRenderer.Font = WidgetRules.Instance.ShadowFont;
						button.StateHighlightedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
						button.StatePressedTextRenderer.Font = WidgetRules.Instance.ShadowFont;
						button.StateDisabledTextRenderer.Font = WidgetRules.Instance.ShadowFont;
						button.StateNormalNineSlice.Flags = NineSliceFlags.None;
						button.StateHighlightedNineSlice.Flags = NineSliceFlags.None;
						button.StatePressedNineSlice.Flags = NineSliceFlags.None;
						button.StateDisabledNineSlice.Flags = NineSliceFlags.None;
						// With append-selection held, the click toggles the ship in the selection,
						// but the last selected ship is only removed if the setting allows
						// deselection. Otherwise, clicking the sole selected ship (or any ship in
						// focus-cursor mode) moves the camera to it, and clicking any other ship
						// selects only that one.
						button.Clicked += (a, e) =>
						{
							if (Inputs.Game.AppendSelection)
							{
								if (Sim.PlayerInput.SelectedShips.Contains(ship))
								{
									if (Settings.AllowShipDeselection || Sim.PlayerInput.SelectedShips.Count > 1)
										Sim.PlayerInput.SelectedShips.Remove(ship);
								}
								else
									Sim.PlayerInput.SelectedShips.Add(ship);
							}
							else if (IsSingleSelectedShip() || Inputs.View.FocusCursorMode)
								Sim.Camera.ViewController.FocusOn(ship, Inputs.Game.AppendSelection, true, false, true, Inputs.View.FocusCursorMode, true, false, true);
							else
								Sim.PlayerInput.SelectSingleShip(ship);
						};
						// The focus click always moves the camera to the ship, whatever the
						// selection.
						button.ConfigureAltClick(Inputs.General.UIFocusClick, (a, e) =>
						{
							Sim.Camera.ViewController.FocusOn(ship, Inputs.Game.AppendSelection, true, false, true, Inputs.View.FocusCursorMode, true, false, true);
						});
						_shipsBox.AddChild(button);
						_shipButtons.Add(ship, button);
					}

					// Unselected ships shown in display-all mode are dimmed by the rules' color
					// factor.
					button.RenderSettings.ColorScale = ship.IsSelected ? Color.White : Rules.ShipLogoUnselectedColorFactor;
					// Names are hidden in single-ship mode, where the info panel shows the name
					// instead.
					button.Text = showNames ? ship.Metadata.ShipName : "";
					button.ToolTips.TextProvider =
						IsSingleSelectedShip() ? Strings.KeyString("Hud/ClickToFocus") : Strings.KeyString("Hud/ClickToSelect");

					bool IsSingleSelectedShip()
					{
						return Sim.PlayerInput.GetSingleSelectedShip() == ship;
					}
				}

				// Width is the sum of the button sides plus the gaps between them plus the left
				// and right border padding. For example, 3 buttons at 98 px give 294 + 2 × 10 =
				// 314, plus the padding.
				_shipsBoxDesiredSizeProvider.DesiredScreenWidth = height * _shipButtons.Count +
					_shipsBox.Children.WidgetPadding.X * (_shipButtons.Count - 1) +
					_shipsBox.Children.BorderPadding.Left + _shipsBox.Children.BorderPadding.Right;
			}
		}

		/// <summary>
		/// Appends to the caller's list, skipping duplicates. In display-all mode it first adds the
		/// local player's significant ships in sim order, then any selected ships not already
		/// present.
		/// </summary>
		void GetShipsToDisplay(List<Ship> ships)
		{
			if (Settings.DisplayAllShips)
			{
				for (int i = 0; i < Sim.Ships.Count; i++)
				{
					var ship = Sim.Ships[i];
					if (ship.IsLocalPlayerShip && ship.IsSignificant && !ships.Contains(ship))
						ships.Add(ship);
				}
			}

			foreach (var ship in Sim.PlayerInput.SelectedShips)
			{
				if (!ships.Contains(ship))
					ships.Add(ship);
			}
		}

		/// <summary>
		/// Shows the info panel for one ship. The name is always set; the alerts and stats depend
		/// on whether the ship is viewable and on the state of its control room.
		/// </summary>
		void UpdateForSingleShip(Ship ship)
		{
			_infoBox.SelfActive = true;
			_shipName.Text = ship.Metadata.ShipName ?? "";

			bool viewable = ship.IsViewableByLocalPlayer;
			// The missing control room alert takes priority, and the not-operational alert is only
			// shown when the first one is hidden.
			_noControlRoom.SelfActive = viewable && !ship.Commands.HasCommandParts;
			_controlRoomNotOperational.SelfActive = viewable &&
				!ship.Commands.CanExecuteCommands && !_noControlRoom.SelfActive;

			// Stats show only for a viewable ship with no alert active.
			bool showStats = viewable && !_noControlRoom.SelfActive && !_controlRoomNotOperational.SelfActive;
			_shipWeight.SelfActive = showStats;
			_shipCrew.SelfActive = showStats;
			_shipValue.SelfActive = showStats;
			_shipSpeed.SelfActive = showStats;

			if (showStats)
			{
				float mass = ship.Physics.Body.Mass;
				if (!mass.Equals(_prevMass))
				{
					_shipWeight.Text = Strings.FormatText("Hud/ShipWeightFmt", mass);
					_prevMass = ship.Physics.Body.Mass;
				}

				int crew = ship.Crew.Count;
				if (crew != _prevCrew)
				{
					_shipCrew.Text = Strings.FormatText("Hud/ShipCrewFmt", crew);
					_prevCrew = ship.Crew.Count;
				}

				int value = ship.TotalPhysicalValue;
				if (value != _prevValue)
				{
					_shipValue.Text = Strings.FormatText("Hud/ShipValueFmt", value.ToMoneyString());
					_prevValue = value;
				}

				// Speed is rounded to one decimal before comparing, so small changes don't rewrite
				// the text. For example, 12.34 and 12.31 both give 12.3.
				float speed = Mathx.Round(ship.Physics.Body.LinearVelocity.Length, 1);
				if (!speed.Equals(_prevSpeed))
				{
					_shipSpeed.Text = Strings.FormatText("Hud/ShipSpeedFmt", speed);
					_prevSpeed = speed;
				}
			}
		}

		void UpdateForMultipleShips()
		{
			_infoBox.SelfActive = false;
		}

		/// <summary>
		/// Sets menu item visibility from the counts. Items for one ship (edit, save, screenshots)
		/// need exactly one selected ship that is commandable. The others need any commandable
		/// ship.
		/// </summary>
		void UpdateShipMenu(int shipCount, int commandableShipCount, int commandExecutableShipCount)
		{
			EditInfoButton.SelfActive = shipCount == 1 && commandableShipCount > 0;
			SaveButton.SelfActive = shipCount == 1 && commandableShipCount > 0;
			ShipDirectionMenu.SelfActive = commandableShipCount > 0;
			FormationOrderMenu.SelfActive = commandableShipCount > 0;
			ScreenshotMenu.SelfActive = shipCount == 1 && commandableShipCount > 0;
			DestructButton.SelfActive = commandableShipCount > 0;
			// Self-destruct can be visible but not clickable. In modes with unlimited
			// self-destruct any commandable ship is enough; otherwise at least one ship must be
			// able to execute commands.
			DestructButton.SelfInputActive = Sim.Mode.AllowUnlimitedSelfDestruct() ?
				commandableShipCount > 0 : commandExecutableShipCount > 0;
			ResetDefaultsButton.SelfActive = commandableShipCount > 0;
			// The hamburger button hides itself when none of its items are visible.
			Menu.SelfActive = Menu.MenuBox.Children.Any(w => w.SelfActive);

			foreach (var (order, item) in _formationOrderItems)
			{
				// Each order item is ticked if any selected commandable ship has that order, so
				// several items can be ticked at once when ships differ.
				item.IsSelected = Sim.PlayerInput.SelectedCommandableShips.Any(ship => ship.Metadata.FormationOrder == order);
			}
		}

		/// <summary>
		/// Visibility follows whether any selected ship is commandable. Input follows whether ships
		/// can execute commands. Formation needs at least two executable ships, and direct control
		/// needs exactly one selected ship that is executable.
		/// </summary>
		void UpdateCommandButtons(int shipCount, int commandableShipCount, int commandExecutableShipCount)
		{
			_directControlBtn.SelfActive = commandableShipCount > 0;
			_moveBtn.SelfActive = commandableShipCount > 0;
			_attackBtn.SelfActive = commandableShipCount > 0;
			_rotateBtn.SelfActive = commandableShipCount > 0;
			_strafeBtn.SelfActive = commandableShipCount > 0;
			_haltBtn.SelfActive = commandableShipCount > 0;
			_formationBtn.SelfActive = commandExecutableShipCount > 1;

			_directControlBtn.SelfInputActive = shipCount == 1 && commandExecutableShipCount == 1;
			// Dropping the selection also fires the button's SelectionChanged handler, which
			// restores the off icon.
			if (!_directControlBtn.SelfInputActive)
				_directControlBtn.IsSelected = false;
			_moveBtn.SelfInputActive = commandExecutableShipCount > 0;
			_attackBtn.SelfInputActive = commandExecutableShipCount > 0;
			_rotateBtn.SelfInputActive = commandExecutableShipCount > 0;
			_strafeBtn.SelfInputActive = commandExecutableShipCount > 0;
			// Halt is clickable only when some executable ship has something to halt: a command
			// ShouldHaltShip accepts, or explicit weapon targets being shown.
			_haltBtn.SelfInputActive = Sim.PlayerInput.SelectedCommandExecutableShips.Any(
				s => ShouldHaltShip(s) || s.Weapons.HasExplicitTargetsDisplayed);

			SetAdvancedCommandButtonVisibility(_directControlBtn);
			SetAdvancedCommandButtonVisibility(_moveBtn);
			SetAdvancedCommandButtonVisibility(_attackBtn);
			SetAdvancedCommandButtonVisibility(_rotateBtn);
			SetAdvancedCommandButtonVisibility(_strafeBtn);
			SetAdvancedCommandButtonVisibility(_haltBtn);

			// Counts command buttons that take part in layout, excluding the filler. An odd count
			// turns the filler on, so the laid-out total is even. With no buttons, the whole box
			// leaves the layout.
			int activeCmdBtnCount = _commandsBox.Children.Count(w => w != _extraCmdBtn && w.SelfActive && !w.IgnoreInLayout);
			_commandsBox.IgnoreInLayout = activeCmdBtnCount == 0;
			_extraCmdBtn.SelfActive = (activeCmdBtnCount & 1) == 1;
		}

		/// <summary>
		/// Applied on every refresh, so a change to the advanced-commands setting shows up on the
		/// next pass. Hidden buttons keep their active state but take zero size, are left out of
		/// layout and auto-size, and turn fully transparent.
		/// </summary>
		static void SetAdvancedCommandButtonVisibility(Widget w)
		{
			if (Settings.ShowAdvancedCommands)
			{
				w.Size = ShipGui.SHIP_BUTTON.Size;
				w.IgnoreInLayout = false;
				w.AutoSize.IgnoreForParentAutoSize = false;
				w.RenderSettings.ColorScale = Color.White;
			}
			else
			{
				w.Size = Vector2.Zero;
				w.IgnoreInLayout = true;
				w.AutoSize.IgnoreForParentAutoSize = true;
				w.RenderSettings.ColorScale = Color.TransparentWhite;
			}
		}

		/// <summary>
		/// Drops every logo button so the next refresh after reactivation builds the strip again
		/// from scratch.
		/// </summary>
		void OnDeactivated(object sender, EventArgs e)
		{
			_shipsBox.Children.Clear();
			_shipButtons.Clear();
		}

		/// <summary>
		/// Reached from the menu item and from the name label. The check on the menu item's state
		/// makes the label click obey the same single commandable ship rule.
		/// </summary>
		void OnEditInfoClicked(object sender, EventArgs e)
		{
			if (EditInfoButton.Parent != null && EditInfoButton.SelfActive)
			{
				var ship = Sim.PlayerInput.GetSingleSelectedShip();
				if (ship != null)
					App.Director.PushState(new ShipInfoDialog(ship));
			}
		}

		void OnSaveClicked(object sender, EventArgs e)
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			ship.ShowSaveDialog(true);
		}

		/// <summary>
		/// Sets the order on each selected executable ship's metadata directly, with no network
		/// input.
		/// </summary>
		void OnFormationOrderSelected(int order)
		{
			foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
				ship.Metadata.FormationOrder = order;
		}

		/// <summary>
		/// For each executable ship, sends a network input to clear the default attack radius or
		/// rotation. An input is only sent for a value whose displayed setting is non-null, and
		/// null restores the default.
		/// </summary>
		void OnResetDefaultsClicked(object sender, EventArgs e)
		{
			foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
			{
				var currentRad = ship.Metadata.DefaultAttackRadius;
				if (currentRad.Displayed != null)
				{
					Game.NetManager.EnqueueInput(
						new MPSetDefaultAttackRadiusInput(ship, attackRadius: null));
				}

				var currentRot = ship.Metadata.DefaultAttackRotation;
				if (currentRot.Displayed != null)
				{
					Game.NetManager.EnqueueInput(
						new MPSetDefaultAttackRotationInput(ship, attackRotation: null));
				}
			}
		}

		/// <summary>
		/// The confirmation dialog is skipped when the suppress-confirmation input is active.
		/// Otherwise, only response One confirms.
		/// </summary>
		async void OnDestructClicked(object sender, EventArgs e)
		{
			bool confirmed = Inputs.General.SuppressConfirmation ||
				await TwoButtonDialog.Show(Strings.GetText("Hud/ConfirmSelfDestruct"),
					Strings.GetText("Hud/SelfDestructOkay")) == TwoButtonDialog.DialogResponse.One;
			if (confirmed)
			{
				// Uses the same ship set rule as the button's input state: commandable ships in
				// unlimited mode, otherwise executable ships only.
				var input = new MPSelfDestructShipsInput(
					Sim.Mode.AllowUnlimitedSelfDestruct() ?
						Sim.PlayerInput.SelectedCommandableShips : Sim.PlayerInput.SelectedCommandExecutableShips);
				Game.NetManager.EnqueueInput(input);
			}
		}

		/// <summary>
		/// After the same kind of confirmation as self-destruct, the selected ships the player can
		/// command are given up, through one network input.
		/// </summary>
		async void OnAbandonClicked(object sender, EventArgs e)
		{
			bool confirmed = Inputs.General.SuppressConfirmation ||
				await TwoButtonDialog.Show(Strings.GetText("Hud/ConfirmAbandonShip")) == TwoButtonDialog.DialogResponse.One;
			if (confirmed)
			{
				// The ship set here is always the executable selection, whatever the self-destruct
				// mode.
				Game.NetManager.EnqueueInput(new MPAbandonShipsInput(Sim.PlayerInput.SelectedCommandExecutableShips));
			}
		}

		/// <summary>
		/// Opens the transfer window with the single selected ship (or none) on its first side.
		/// </summary>
		void OnTransferCrewOrResourcesClicked(object sender, EventArgs e)
		{
			CrewAndResourceTransferWindow.OpenWindow(Game, Sim.PlayerInput.GetSingleSelectedShip());
		}

		void OnExteriorScreenshotClicked(object sender, EventArgs e)
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			// The exterior capture includes the blueprint layer, and the interior capture below
			// leaves it out.
			var texture = ship.Renderer.CaptureFullSizeScreenShot(includeBlueprintLayer: true);
			SaveMediaDialog.SaveImage(texture);
		}
		void OnInteriorScreenshotClicked(object sender, EventArgs e)
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			var texture = ship.Renderer.CaptureFullSizeScreenShot(includeBlueprintLayer: false);
			SaveMediaDialog.SaveImage(texture);
		}
		void OnBlueprintScreenshotClicked(object sender, EventArgs e)
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			// The blueprint capture uses the ship's separate blueprint renderer.
			var texture = ship.BlueprintRenderer.CaptureFullSizeScreenShot();
			SaveMediaDialog.SaveImage(texture);
		}

		/// <summary>
		/// Builds one combined input that clears the command queues of ships ShouldHaltShip
		/// accepts, and one input that lists weapons with a displayed explicit target. Both are
		/// sent once the loop ends.
		/// </summary>
		void OnHaltClicked(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.SelectedCommandExecutableShips.Any())
			{
				var haltInput = new MPMultiInput();
				var clearTargetsInput = new MPClearTargetsInput();
				foreach (var ship in Sim.PlayerInput.SelectedCommandExecutableShips)
				{
					if (ShouldHaltShip(ship))
						haltInput.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship));
					if (ship.Weapons.HasExplicitTargetsDisplayed)
					{
						// Weapons are tested against their displayed targets, as the player sees
						// them.
						foreach (var weapon in ship.Weapons.GetShipWideTargetableWeapons(false))
						{
							if (weapon.ExplicitTargets.CurDisplayedTarget != null)
								clearTargetsInput.Weapons.Add(weapon);
						}
					}
				}
				Game.NetManager.EnqueueInput(haltInput);
				Game.NetManager.EnqueueInput(clearTargetsInput);
			}
		}

		bool ShouldHaltShip(Ship ship)
		{
			// Uses the displayed command, so the decision matches what the player sees. A ship
			// with no command has nothing to halt.
			var cmd = ship.Commands.CurDisplayedCommand;
			if (cmd == null)
				return false;

			// Formation followers whose target is also selected are left alone.
			if (cmd is FollowCommand fc && fc.IsFormation && Sim.PlayerInput.SelectedShips.Contains(fc.Target))
				return false;

			// Can't halt direct control.
			if (cmd is DirectControlCommand)
				return false;
			// Any other displayed command can be halted.
			return true;
		}

	}
}
