/*
 * Shows a bottom-left HUD card for the one ship the player has selected. It holds a logo button,
 * the ship's name, and either mass, crew and value rows or a control-room alert. A hamburger menu
 * offers rename, save, flight direction, formation order, screenshots, self-destruct and reset
 * defaults. Before each input pass while the card is active, the refresh handler reads the current
 * selection again and rewrites only the labels whose values changed. Every menu handler looks up
 * the selected ship again when it runs rather than keeping one. Self-destruct and reset defaults
 * go through the network manager's input queue instead of changing the ship directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;

namespace Garvetix.Game.Gui
{
	class ShipInfoCard : SimpleBox
	{
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;

		readonly ShipLogoButton _shipLogo;
		readonly Label _shipName;
		readonly Label _shipWeight, _shipCrew, _shipValue, _noControlRoom, _controlRoomNotOperational;
		public MenuCategory Menu { get; }
		public MenuItem RenameButton { get; }
		public MenuItem SaveButton { get; }
		public MenuCategory ShipDirectionMenu { get; }
		public MenuCategory ScreenshotMenu { get; }
		public MenuItem DestructButton { get; }
		public MenuItem ResetDefaultsButton { get; }

		/// <summary>
		/// Maps formation orders 1 to 5 to their radio items, so the refresh pass can mark the
		/// ship's current order.
		/// </summary>
		readonly Dictionary<int, MenuToggleItem> _formationOrderItems = new();

		/// <summary>
		/// The cached values start at the type minimums, so the first refresh differs from any real
		/// value and always writes the text. The label text depends only on the value, so the cache
		/// does not need clearing when the selected ship changes.
		/// </summary>
		float _prevMass = float.MinValue;
		int _prevCrew = int.MinValue;
		int _prevValue = int.MinValue;

		public ShipInfoCard(GameRoot game, IRectProvider bounds)
		{
			if(game == null)
				throw new ArgumentNullException(nameof(game));

			Game = game;

			// Y = -124 with Height 114 leaves a 10 px gap from the bottom edge, matching X = 10.
			// The width grows with the content but never drops below 350.
			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Y = -124;
			Width = 350;
			Height = 114;
			AutoSize.AutoWidthMode = AutoSizeMode.GrowAndShrink;
			AutoSize.WidthPadding = 45;
			AutoSize.MinWidth = Width;
			AutoSize.Bounds = bounds;

			// Starts with no ship; the refresh pass assigns one. Its height is the client height
			// minus 20, for 10 px margins top and bottom, and the width is then copied from it to
			// make the button square.
			_shipLogo = new ShipLogoButton(game, null, Settings.GetCurrentPlayerColor)
			{
				Location = new Vector2D(10, 10),
				Height = Children.ClientScreenRect.Height - 20,
			};
			_shipLogo.Width = _shipLogo.Height;
			_shipLogo.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/ClickToFocus");

			_shipLogo.StateNormalNineSlice.Flags = NineSliceFlags.None;
			_shipLogo.StateHighlightedNineSlice.Flags = NineSliceFlags.None;
			_shipLogo.StatePressedNineSlice.Flags = NineSliceFlags.None;
			_shipLogo.StateDisabledNineSlice.Flags = NineSliceFlags.None;

			// Focuses the camera on whatever ship the logo holds at click time. Whether the
			// selection is appended follows the AppendSelection input.
			_shipLogo.Clicked += (a, b) => Sim.Camera.ViewController.FocusOn(_shipLogo.Ship,
				Input.Inputs.Game.AppendSelection, true, false, true,
				Input.Inputs.View.FocusCursorMode, false, true);
			// With Or mode, either the normal UI click or the focus click presses the logo.
			_shipLogo.InputStateController.MouseButton = new MultiInputButton(App.Input, ButtonCombineMode.Or,
				new IInputButton[] { Input.Inputs.General.UIClick, Input.Inputs.General.UIFocusClick });

			AddChild(_shipLogo);

			_shipName = new Label
			{
				Location = new Vector2D(_shipLogo.Right + 10, 10),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				ToolTips =
				{
					TextProvider = Localization.Strings.KeyString("Hud/ClickToRename"),
				},
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 20,
					FontStyle = Graphics.Text.FontStyle.Bold,
				},
			};

			// Clicking the name runs the same rename handler as the menu item, so both paths share
			// its checks.
			_shipName.ConfigureAltClick(Input.Inputs.General.UIClick, OnRenameClicked);
			AddChild(_shipName);

			// The three stat rows sit at y 44, 62 and 80, 18 px apart. XmlFormatting lets the
			// localized format strings carry markup.
			_shipWeight = new Label
			{
				Location = new Vector2D(_shipLogo.Right + 10, 44),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				ToolTips =
				{
					TextProvider = Localization.Strings.KeyString("Hud/ShipWeightTip"),
				},
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 14,
				},
			};
			AddChild(_shipWeight);

			_shipCrew = new Label
			{
				Location = new Vector2D(_shipLogo.Right + 10, 62),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				ToolTips =
				{
					TextProvider = Localization.Strings.KeyString("Hud/ShipCrewTip"),
				},
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 14,
				},
			};
			AddChild(_shipCrew);

			_shipValue = new Label
			{
				Location = new Vector2D(_shipLogo.Right + 10, 80),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				ToolTips =
				{
					TextProvider = Localization.Strings.KeyString("Hud/ShipValueTip"),
				},
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 14,
				},
			};

			AddChild(_shipValue);

			// Both alerts share the weight row's y of 44 and start hidden. The refresh hides the
			// stat rows whenever an alert shows, so they never overlap.
			_noControlRoom = new Label
			{
				SelfActive = false,
				Location = new Vector2D(_shipLogo.Right + 10, 44),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				TextProvider = Localization.Strings.KeyString("Hud/NoControlRoomAlert"),
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 20,
				},
			};

			AddChild(_noControlRoom);

			_controlRoomNotOperational = new Label
			{
				SelfActive = false,
				Location = new Vector2D(_shipLogo.Right + 10, 44),
				AutoSize =
				{
					AutoWidthMode = AutoSizeMode.GrowAndShrink,
					AutoHeightMode = AutoSizeMode.GrowAndShrink,
				},
				TextProvider = Localization.Strings.KeyString("Hud/ControlRoomNotOperationalAlert"),
				TextRenderer =
				{
					HAlignment = Graphics.Text.HAlignment.Left,
					VAlignment = Graphics.Text.VAlignment.Top,
					XmlFormatting = true,
					OversizeMode = Graphics.Text.OversizeMode.Shrink,
					FontSize = 20,
				},
			};

			AddChild(_controlRoomNotOperational);

			// x -29 with width 24 leaves a 5 px right margin. IgnoreForParentAutoSize keeps the
			// button from widening the card.
			Menu = new MenuCategory(WidgetRules.Instance.HamburgerButton)
			{
				AnchorRect = AnchorPresets.TopRight,
				Rect = new Halfling.Geometry.Rect(-29, 5, 24, 24),
				AutoSize = { IgnoreForParentAutoSize = true },
			};
			AddChild(Menu);

			RenameButton = Menu.AddItem(Localization.Strings.KeyString("Hud/RenameShip"), null, OnRenameClicked);
			RenameButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/RenameShipTip");

			SaveButton = Menu.AddItem(Localization.Strings.KeyString("Hud/SaveShip"), null, OnSaveClicked);
			SaveButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/SaveShipTip");

			ShipDirectionMenu = Menu.AddSubCategory(Localization.Strings.KeyString("Hud/FlightDirection"), null);

			// The direction chooser is placed directly inside the submenu's box instead of being
			// added as a menu item.
			ShipDirectionChooser shipDirectionMenu = new ShipDirectionChooser(game);
			ShipDirectionMenu.MenuBox.AddChild(shipDirectionMenu);

			MenuSubCategory formationOrderMenu = Menu.AddSubCategory(
				Localization.Strings.KeyString("Hud/FormationOrder"), null);

			for(int i = 1; i <= 5; i++)
			{
				// Copied per pass so each Selected lambda captures its own value. Capturing the
				// shared loop variable would make every handler see 6.
				int order = i;
				MenuToggleItem orderItem = formationOrderMenu.AddToggleItem(ToggleButton.Style.Radio,
					Localization.Strings.KeyStringFmt("Hud/FormationOrderFmt", order));
				orderItem.Selected += (a, b) => OnFormationOrderSelected(order);
				_formationOrderItems.Add(order, orderItem);
			}

			ScreenshotMenu = Menu.AddSubCategory(Localization.Strings.KeyString("Hud/Screenshot"), null);

			MenuItem exteriorScreenshotButton = ScreenshotMenu.AddItem(
				Localization.Strings.KeyString("Hud/ScreenshotExterior"), null, OnExteriorScreenshotClicked);
			exteriorScreenshotButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/ScreenshotExteriorTip");

			MenuItem interiorScreenshotButton = ScreenshotMenu.AddItem(
				Localization.Strings.KeyString("Hud/ScreenshotInterior"), null, OnInteriorScreenshotClicked);
			interiorScreenshotButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/ScreenshotInteriorTip");

			MenuItem blueprintScreenshotButton = ScreenshotMenu.AddItem(
				Localization.Strings.KeyString("Hud/ScreenshotBlueprints"), null, OnBlueprintScreenshotClicked);
			blueprintScreenshotButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/ScreenshotBlueprintsTip");

			DestructButton = Menu.AddItem(Localization.Strings.KeyString("Hud/SelfDestruct"), null, OnDestructClicked);
			DestructButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/SelfDestructTip");

			ResetDefaultsButton = Menu.AddItem(Localization.Strings.KeyString("Hud/ResetDefaults"), null, OnResetDefaultsClicked);
			ResetDefaultsButton.ToolTips.TextProvider = Localization.Strings.KeyString("Hud/ResetDefaultsTip");

			// It's important to use BeforeInput here instead of just Update while active, to make sure
			// that we always have the current state by the time it gets to input events.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			// Clears the logo's ship when the card is hidden, so it stops referencing a ship that
			// may no longer be selected.
			Deactivated += OnDeactivated;
		}

		void OnUpdatingUIState(object sender, EventArgs e)
		{
			// Get the thing to display.
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			_shipLogo.Ship = ship;

			if(ship != null)
			{
				// Name
				_shipName.Text = ship.Metadata.ShipName ?? "";

				// The missing-parts alert takes priority. For example, with no command parts and
				// no ability to execute, only the first alert shows. With parts present but unable
				// to execute, only the second shows.
				_noControlRoom.SelfActive = !ship.Commands.HasCommandParts;
				_controlRoomNotOperational.SelfActive = !ship.Commands.CanExecuteCommands && !_noControlRoom.SelfActive;

				// The stat rows show only when neither alert is showing.
				bool commandInfoActive = !_noControlRoom.SelfActive && !_controlRoomNotOperational.SelfActive;
				_shipWeight.SelfActive = commandInfoActive;
				_shipCrew.SelfActive = commandInfoActive;
				_shipValue.SelfActive = commandInfoActive;

				//Weight
				float mass = ship.Physics.Body.Mass;

				// Equals is used rather than !=, so once a NaN mass has been cached it counts as
				// unchanged instead of reformatting every pass.
				if(!mass.Equals(_prevMass))
				{
					_shipWeight.Text = Localization.Strings.FormatText("Hud/ShipWeightFmt", mass);
					_prevMass = ship.Physics.Body.Mass;
				}

				int crew = ship.Crew.Count;

				if(crew != _prevCrew)
				{
					_shipCrew.Text = Localization.Strings.FormatText("Hud/ShipCrewFmt", crew);
					_prevCrew = ship.Crew.Count;
				}

				int shipValue = ship.TotalPhysicalValue;

				if(shipValue != _prevValue)
				{
					// The value is turned into a money string before it goes into the localized
					// format.
					_shipValue.Text = Localization.Strings.FormatText("Hud/ShipValueFmt", shipValue.ToMoneyString());
					_prevValue = shipValue;
				}

				// Which order we attack in
				foreach((int order, MenuToggleItem item) in _formationOrderItems)
					item.IsSelected = ship.Metadata.FormationOrder == order;
			}

			// The menu is hidden when no ship is selected, and also when every entry in its box is
			// inactive.
			Menu.SelfActive = ship != null && Menu.MenuBox.Children.Any(w => w.SelfActive);
		}

		void OnDeactivated(object sender, EventArgs e)
		{
			_shipLogo.Ship = null;
		}

		void OnRenameClicked(object sender, EventArgs e)
		{
			// While the rename item is detached from the menu, both the menu item and the
			// name-label click do nothing.
			if(RenameButton.Parent != null)
			{
				Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
				// No dialog opens when nothing is selected.
				ship?.Metadata.ShowRenameDialog();
			}
		}

		async void OnSaveClicked(object sender, EventArgs e)
		{
			// The ship is read before the dialog awaits, so the save applies to the ship that was
			// selected at click time even if the selection changes while the dialog is open.
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);

			// The save only runs when the dialog returns a string; any other result, such as a
			// cancel, leaves the ship untouched.
			if(await Garvetix.Gui.ShipLibraryDialog.Show(Garvetix.Gui.ShipDialogMode.Save, ship.Metadata.ShipName,
				int.MaxValue) is string newName)
			{
				ship.SaveDesignAs(newName, true, true, true, true);
			}
		}

		void OnFormationOrderSelected(int order)
		{
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			// Writes the order straight to the ship's metadata; this path does not go through the
			// network input queue.
			ship.Metadata.FormationOrder = order;
		}

		void OnResetDefaultsClicked(object sender, EventArgs e)
		{
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);

			// Enqueues a null-valued input only for a default that currently has a displayed
			// value, so nothing is sent when both defaults are already unset.
			if(ship.Metadata.DefaultAttackRadius.Displayed.HasValue)
				Game.NetManager.EnqueueInput(new MPSetDefaultAttackRadiusInput(ship, null));

			if(ship.Metadata.DefaultAttackRotation.Displayed.HasValue)
				Game.NetManager.EnqueueInput(new MPSetDefaultAttackRotationInput(ship, null));
		}

		async void OnDestructClicked(object sender, EventArgs e)
		{
			// When the suppress-confirmation input is active, the dialog is skipped and the
			// destruct goes ahead at once.
			bool confirmed = Input.Inputs.General.SuppressConfirmation;

			if(!confirmed)
			{
				TwoButtonDialog.DialogResponse response = await TwoButtonDialog.Show(
					Localization.Strings.GetText("Hud/ConfirmSelfDestruct"),
					Localization.Strings.GetText("Hud/SelfDestructOkay"));

				// Only the Okay response confirms; any other response cancels.
				confirmed = response == TwoButtonDialog.DialogResponse.Okay;
			}

			if(confirmed)
			{
				// The ship is looked up after the dialog closes, so it targets whichever ship is
				// selected at confirmation.
				Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
				MPSelfDestructShipsInput input = new MPSelfDestructShipsInput(ship);
				Game.NetManager.EnqueueInput(input);
			}
		}

		void OnExteriorScreenshotClicked(object sender, EventArgs e)
		{
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			// CreateDirectory does nothing if the folder already exists, so it is safe to call
			// before every save.
			System.IO.Directory.CreateDirectory(Paths.ScreenshotsFolder);
			// A null, empty or whitespace-only name falls back to "ship" for the file name.
			var name = !string.IsNullOrWhiteSpace(ship.Metadata.ShipName) ? ship.Metadata.ShipName : "ship";
			AbsolutePath path = new AbsolutePath(Paths.ScreenshotsFolder,
				Localization.Strings.FormatText("Hud/ScreenshotExteriorFilenameFmt", name));
			// The saved dialog appears only when the renderer reports success. This handler and
			// the interior one differ only in the first flag and the filename format.
			if(ship.Renderer.TrySaveFullSizeScreenShotAs(path, true, true))
				GameApp.ShowScreenshotSavedDialog(path);
		}

		void OnInteriorScreenshotClicked(object sender, EventArgs e)
		{
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			System.IO.Directory.CreateDirectory(Paths.ScreenshotsFolder);
			var name = !string.IsNullOrWhiteSpace(ship.Metadata.ShipName) ? ship.Metadata.ShipName : "ship";
			AbsolutePath path = new AbsolutePath(Paths.ScreenshotsFolder,
				Localization.Strings.FormatText("Hud/ScreenshotInteriorFilenameFmt", name));
			if(ship.Renderer.TrySaveFullSizeScreenShotAs(path, false, true))
				GameApp.ShowScreenshotSavedDialog(path);
		}

		void OnBlueprintScreenshotClicked(object sender, EventArgs e)
		{
			Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
			System.IO.Directory.CreateDirectory(Paths.ScreenshotsFolder);
			var name = !string.IsNullOrWhiteSpace(ship.Metadata.ShipName) ? ship.Metadata.ShipName : "ship";
			AbsolutePath path = new AbsolutePath(Paths.ScreenshotsFolder,
				Localization.Strings.FormatText("Hud/ScreenshotBlueprintsFilenameFmt", name));
			// Blueprint screenshots use a separate renderer on the ship, with a single flag.
			if(ship.BlueprintRenderer.TrySaveFullSizeScreenShotAs(path, true))
				GameApp.ShowScreenshotSavedDialog(path);
		}
	}
}
