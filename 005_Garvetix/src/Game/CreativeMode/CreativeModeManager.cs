/*
 * Runs the creative game mode: the galaxy comes from the creative rules' generator, and the
 * player's money is reset to the starting amount on every simulation update, so spending never
 * lasts. OnGameStarting builds the mode's menus and toolboxes and hooks the delete hotkey and
 * drag-and-drop. Those handlers rely on _loadStateItem, which CreateModeSpecificGui registers
 * against a PlaceShipState. A dragged image location is loaded as a ship on a worker thread and
 * handed to that state for placement. The ship-library toolboxes are collected in _toDispose and
 * released when the manager is disposed.
 */
using Garvetix.Game.CreativeMode.Gui;
using Garvetix.Game.CreativeMode.SelectionStates;
using Garvetix.Game.Gui;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Galaxies;
using Garvetix.Generators.Ships;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Game.SelectionStates;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Windows;
using Garvetix.Input;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvetix.Game.CreativeMode
{
    /// <summary>
    /// Serialized under the type name "CreativeMode", so saved data refers to this mode by that
    /// name.
    /// </summary>
    [SerialDerivedType(TypeName = "CreativeMode")]
    internal class CreativeModeManager : GameModeManager
    {
        private ListItem _loadStateItem;

        public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

        public override bool AllowLastPartDeletion => true;

        private readonly List<IDisposable> _toDispose = new List<IDisposable>();

        public CreativeModeManager() { }

        /// <summary>
        /// Reads nothing from the reader, because the manager saves no fields; all of its GUI state
        /// is rebuilt in OnGameStarting.
        /// </summary>
        [GenericConstructor]
        protected CreativeModeManager(GenericSerialReader reader) { }

        public override void Dispose()
        {
            base.Dispose();
            // Disposes the ship-library toolboxes made in CreateModeSpecificGui, then clears the
            // list so a second Dispose call does not dispose them again.
            foreach (var item in _toDispose) item.Dispose();
            _toDispose.Clear();
        }

        public override MapRoot InitGalaxyMap()
        {
            var map = new MapRoot();
            Rules.MapGenerator.Generate(map, App.Rand);
            return map;
        }

        public override void FinishInitNewGame()
        {
            Game.PlayerState.Money = Rules.StartingMoney;
            // A value of -1 means no specific player; the new-ship menu and
            // PlaceShipState.GetShipPlayerIndex map it to player 0.
            Game.PlayerState.LocalPlayerIndex = -1;
        }

        public override void OnGameStarting()
        {
            CreateModeSpecificGui(Game.Gui);
            Game.Gui.AfterFrameInput += OnHandlingHotkeys;
            Game.Gui.DragEnter += OnDragEnter;
        }

        public override bool AllowCullShip(Ship ship)
        {
            if (ship == null) throw new ArgumentNullException(nameof(ship));
            // Returns false only for a ship in a game that is selected while the build toolbox is
            // open, so the ship being edited is never culled.
            return ship.Game == null || !ship.IsSelected || !Game.Gui.ShipGui.BuildToolbox.WidgetActive;
        }

        public override void UpdateSim()
        {
            base.UpdateSim();
            // Runs after the base step, so any money spent during the step is restored to
            // StartingMoney before the next one.
            Game.PlayerState.Money = Rules.StartingMoney;
        }

        private void CreateModeSpecificGui(Game.Gui.GameGui guiRoot)
        {
            AddShipMenuItems(guiRoot.ShipGui.ShipMenu);
            AddShipMenuItems(guiRoot.ShipGui.ShipsMenu);
            // A full-screen box that passes input through and shows only while the galaxy map is
            // hidden; the floating toolboxes are added to it.
            var floatingWindowBoxes = new SimpleBox
            {
                NineSlice = { Flags = 0 },
                AnchorRect = AnchorPresets.Fill,
                Components = { WidgetFader.ShowWhenMapHidden(Game, true, true, default(Vector2D)) },
                BlocksInput = false,
            };
            guiRoot.RootWidget.AddChild(floatingWindowBoxes);

            var bar = new MenuBar
            {
                NineSlice = { Flags = NineSliceFlags.FlipInY | NineSliceFlags.Left | NineSliceFlags.Right | NineSliceFlags.Bottom},
                AutoSize = { AutoWidthMode = AutoSizeMode.Grow },
                Components = { WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(0, -50)) },
            };
            guiRoot.MenuBar.AddChild(bar);

            var menu = bar.AddCategory("CreativeMode/NewShip".KeyString());
            foreach (var shipRules in GameApp.Rules.Ships)
            {
                var item = menu.AddItem(shipRules.NameKey, null);
                // Spawns the chosen ship type at the camera's location, selects only that ship and
                // opens the build toolbox so it can be edited right away.
                item.Clicked += (object s, EventArgs e) =>
                {
                    int toolingForPlayer = Game.PlayerState.LocalPlayerIndex;
                    int playerIndex = toolingForPlayer >= 0 ? toolingForPlayer : 0;
                    var ship = new Ship(shipRules, Strings.GetText("Misc/DefaultShipName"), playerIndex);
                    ship.Location = Sim.Camera.Location;
                    Sim.Ships.Add(ship);
                    Sim.PlayerInput.SelectSingleShip(ship);
                    Game.Gui.ShipGui.BuildToolbox.WidgetActive = true;
                };
            }

            var shipLibraryMenuItem = bar.AddCategory("CreativeMode/ShipLibrary".KeyString());
            foreach (var library in ShipLibrary.Libraries)
            {
                // Only libraries flagged for creative mode get a toolbox; each one is created
                // hidden up front, and its menu item just toggles it and raises it above the other
                // floating windows.
                if (!library.ShowInCreativeMode) continue;
                var toolbox = new ShipsToolbox(Game, library);
                toolbox.WidgetActive = false;
                toolbox.Rect = new Rect(10, 50, 274, 500);
                floatingWindowBoxes.AddChild(toolbox);
                // Tracked so Dispose can release it along with the manager.
                _toDispose.Add(toolbox);

                var item = shipLibraryMenuItem.AddItem(library.Name, null);
                item.Clicked += (object s, EventArgs e) =>
                {
                    toolbox.WidgetActive = !toolbox.WidgetActive;
                    floatingWindowBoxes.Children.RaiseToFront(toolbox);
                };
            }

            var moreCategory = bar.AddCategory("...");
            moreCategory.MenuBox.AddChild(new PlayAsMenu(Game));
            {
                var toolbox = new RandomShipsToolbox(Game);
                toolbox.WidgetActive = false;
                toolbox.Rect = new Rect(10, 50, 324, 600);
                floatingWindowBoxes.AddChild(toolbox);

                var item = moreCategory.AddItem("CreativeMode/RandomShips/Title".KeyString(), null);
                item.Clicked += (object s, EventArgs e) =>
                {
                    toolbox.WidgetActive = !toolbox.WidgetActive;
                    floatingWindowBoxes.Children.RaiseToFront(toolbox);
                };
            }

            // This list item is never added to the widget tree; it serves as the key under which
            // OnDragEnter finds the PlaceShipState and selects it.
            _loadStateItem = new ListItem();
            _loadStateItem.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
            Game.Gui.SelectionStates[_loadStateItem] = new PlaceShipState(Game);

            // Hidden because UpdateSim keeps the balance fixed, so showing it would tell the
            // player nothing.
            guiRoot.PlayerMoneyLabel.WidgetActive = false;
        }

        private void AddShipMenuItems(MenuCategory shipMenu)
        {
            // Added to both the single-ship menu and the multi-ship menu, so removal, allegiance
            // and AI controls act on the current selection from either one.
            var item = shipMenu.AddItem("CreativeMode/RemoveShip".KeyString(), null);
            item.ToolTips.TextProvider = "CreativeMode/RemoveShipTip".KeyString();
            item.Clicked += (object a, EventArgs b) => RemoveSelectedShips();
            shipMenu.AddSeparator();
            shipMenu.MenuBox.AddChild(new ShipAllegianceMenu(Game));
            shipMenu.MenuBox.AddChild(new ShipAiMenu(Game));
        }

        private void OnHandlingHotkeys(object sender, EventArgs e)
        {
            // The delete hotkey is ignored while a toolbox is taking input, so the key can be used
            // inside that toolbox without removing ships.
            if (!Game.Gui.ShipGui.HasToolboxBlockingInput && (bool)Inputs.CreativeMode.DeleteShip)
            {
                RemoveSelectedShips();
            }
        }

        private async void RemoveSelectedShips()
        {
            // Holding the suppress-confirmation input skips the dialog; otherwise ships are
            // removed only when the first button is pressed.
            var suppressConfirm = (bool)Inputs.General.SuppressConfirmation;
            if (!suppressConfirm)
            {
                var result = await TwoButtonDialog.Show(
                    Strings.GetText("CreativeMode/ConfirmRemoveShip"),
                    Strings.GetText("CreativeMode/RemoveShipOkay"));
                suppressConfirm = result == TwoButtonDialog.DialogResponse.FirstButtonPressed;
            }
            if (suppressConfirm)
            {
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    Sim.Ships.Remove(ship, true);
                }
            }
        }

        private async void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only text drops are handled; the text is treated as the location of a ship image.
            if (e.Text == null) return;
            _loadStateItem.IsSelected = true;
            var state = (PlaceShipState)Game.Gui.SelectionStates[_loadStateItem];
            // Clearing the prototype makes PlaceShipState.DrawOverlay show the spinner at the
            // mouse until the load finishes.
            state.SetShipPrototype(null, disposeOld: true);
            e.Accept = true;
            try
            {
                // The download and decoding run on a worker thread so the UI keeps running; the
                // await then resumes in the handler, where the loaded ship is set as the
                // prototype.
                var ship = await Task.Run(() =>
                {
                    var request = System.Net.WebRequest.Create(e.Text);
                    using (var response = request.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        var bitmap = new System.Drawing.Bitmap(stream);
                        var name = Ship.GetNameFromFilename(e.Text);
                        return Ship.Load(bitmap, name, Game.PlayerState.LocalPlayerIndex, true, false, false);
                    }
                });
                state.SetShipPrototype(ship, disposeOld: true);
            }
            catch
            {
                // On any failure the load item is deselected and an error dialog is shown; the
                // dialog is not awaited.
                _loadStateItem.IsSelected = false;
                OneButtonDialog.Show(Strings.GetText("CreativeMode/LoadShipError"));
            }
        }
    }
}
