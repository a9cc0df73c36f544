/*
 * Runs a creative-mode window for staging a battle between two sides, each kept as a list of
 * display name, file path and live Ship. Adding a ship loads it from a picked file into the
 * simulation, places it by side and list position, and pauses play; Go unpauses. Reset and Clear
 * both empty the simulation of every ship and bullet, and Reset then reloads each listed ship from
 * its file. The chosen AI rule, the two distances and the load flag are shared state read whenever
 * a ship is placed. Each frame, while auto camera is on and play runs, the camera is fitted to the
 * fighting ships.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security;
using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Menus;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Pooling;
using Quick = Halfling.Gui.Quick.QuickWidgetModifiers;

namespace Garvetix.Modes.Creative.Gui
{
    internal class TournamentHelper : QuickWindowBox
    {
        private readonly GameRoot _game;
        /// <summary>
        /// The list index of an entry is also its row position when placed; the Ship reference is
        /// swapped for a fresh instance on each successful reload.
        /// </summary>
        private List<(string Name, string FilePath, Ship Ship)> _player1Ships = new();
        private List<(string Name, string FilePath, Ship Ship)> _player2Ships = new();
        /// <summary>
        /// Null when no rule is marked as tournament default, which leaves placed ships with no AI.
        /// </summary>
        private ShipAIRules _ai = GameApp.Rules.ShipAIs.Values.FirstOrDefault(ai => ai.IsTournamentDefault);
        /// <summary>
        /// Forwarded as the last argument to every Ship.TryLoad call made here.
        /// </summary>
        private bool _initToMax = true;
        private bool _autoCamera = true;
        /// <summary>
        /// Spacing along X between sides and along Y between rows, e.g. side 1, row 2 lands at
        /// (400, 250).
        /// </summary>
        private float _playerDist = 400f;
        private float _shipDist = 125f;

        public TournamentHelper(GameRoot game) : base((QuickGuiCallback)null)
        {
            _game = game ?? throw new ArgumentNullException(nameof(game));
            TitleTextProvider = Strings.KeyString("CreativeMode/TournamentHelper/Title");
            Children.BorderPadding = new Borders(5f);
            Children.WidgetPadding = new Vector2D(5f, 5f);

            var qgm = QuickWidgetManager;
            // Combined with whatever callback is already set rather than replacing it.
            qgm.Callback = (QuickGuiCallback)System.Delegate.Combine(qgm.Callback, new QuickGuiCallback(OnEditorGui));

            var menuCat = new MenuCategory(WidgetRules.Instance.HamburgerMenu) { DockMode = DockMode.Right };
            menuCat.Components.Add(new QuickWidgetManager(OnSettingsMenuGui, menuCat.MenuBox));
            TitleBox.DockedChildren.Add(menuCat);

            WidgetRules.AddDialogTweens(this, null);
            // Hooks per-frame input so the camera hotkey and automatic framing run every frame.
            BeforeFrameInput += OnAutomateCamera;
        }

        private void OnEditorGui(QuickGui gui)
        {
            gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            //Player 1
            gui.Label(Strings.GetText("CreativeMode/TournamentHelper/Player1"), Quick.FontStyle(FontStyle.Bold));
            OnPlayerGui(gui, _player1Ships, 0);
            gui.EmptySpace(20f);

            //Player 2
            gui.Label(Strings.GetText("CreativeMode/TournamentHelper/Player2"), Quick.FontStyle(FontStyle.Bold));
            OnPlayerGui(gui, _player2Ships, 1);
            gui.EmptySpace(20f);

            //Go, Clear, etc.
            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, Quick.DisableAutoHeight, Quick.Height(50f)))
            {
                // Go needs a paused simulation and at least one ship on each side.
                bool go = _game.Sim.Paused && _player1Ships.Count > 0 && _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/TournamentHelper/Go"), Quick.Width(75f), go ? null : Quick.InputDisabled))
                {
                    _game.Sim.Paused = false;
                }

                bool reset = _player1Ships.Count > 0 && _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/TournamentHelper/Reset"), Quick.Width(75f), reset ? null : Quick.InputDisabled))
                {
                    Reset();
                }

                if (gui.Button(Strings.GetText("CreativeMode/TournamentHelper/ResetSwap"), Quick.Width(75f), reset ? null : Quick.InputDisabled))
                {
                    // Swapping the lists makes each side's ships reload under the other player
                    // index, so they change places and facing.
                    Util.Swap(ref _player1Ships, ref _player2Ships);
                    Reset();
                }

                // Clear is enabled when either side has a ship.
                bool clear = _player1Ships.Count > 0 || _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/TournamentHelper/Clear"), Quick.Width(75f), clear ? null : Quick.InputDisabled))
                {
                    Clear();
                }
            }
        }

        /// <summary>
        /// Order matters: the field is emptied first so old instances and bullets are gone, then
        /// ships reload, and the camera is framed once even if auto camera is off.
        /// </summary>
        private void Reset()
        {
            ClearBattlefield();
            ReAddShips(_player1Ships, 0);
            ReAddShips(_player2Ships, 1);
            _game.Sim.Paused = true;
            BoundCurrentShips();
        }

        /// <summary>
        /// Removes every ship in the simulation, not only the listed ones, then forgets both lists.
        /// </summary>
        private void Clear()
        {
            ClearBattlefield();
            _player1Ships.Clear();
            _player2Ships.Clear();
            _game.Sim.Paused = true;
        }

        private void OnPlayerGui(QuickGui gui, List<(string Name, string FilePath, Ship Ship)> ships, int playerIndex)
        {
            for (int i = 0; i < ships.Count; i++)
            {
                var (name, filePath, existingShip) = ships[i];
                using (gui.LayoutRegion((ILayoutAlgorithm)null, Quick.DisableAutoHeight, Quick.Height(28f)))
                {
                    if (gui.Button("X", Quick.Dock(DockMode.Left), Quick.Width(28f)))
                    {
                        // The ship may already have been destroyed in battle, in which case only
                        // the list entry is dropped.
                        if (existingShip.Exists)
                        {
                            _game.Sim.Ships.Remove(existingShip, dispose: true, handleLostShip: false);
                        }

                        ships.RemoveAt(i);
                        // Removing shifts later indices, so the loop stops here and the remaining
                        // rows are drawn again on the next pass; surviving ships keep their old
                        // positions until a Reset places them by new index.
                        break;
                    }

                    // The name is escaped because the label below is rendered with XML formatting.
                    string text = Strings.FormatText("CreativeMode/TournamentHelper/ShipFmt",
                        SecurityElement.Escape(name), existingShip.TotalPhysicalValue.ToXmlMoneyString(), existingShip.Crew.Count);
                    gui.Label(text, Quick.TextAlignLeft, Quick.XmlFormatting, Quick.PercentileRect(0f, 0f, 100f, 100f));
                }
            }
            if (gui.Button(Strings.GetText("CreativeMode/TournamentHelper/AddShip")))
            {
                OnAddShip(ships, playerIndex);
            }
        }

        /// <summary>
        /// Runs as a fire-and-forget continuation: the list length used for placement is read only
        /// after the dialog returns, and a null result loads nothing.
        /// </summary>
        private async void OnAddShip(List<(string Name, string FilePath, Ship Ship)> ships, int playerIndex)
        {
            var dialogResult = await ShipLibraryDialog.Show(ShipDialogMode.Load, null, int.MaxValue);
            if (dialogResult != null)
            {
                var filePath = dialogResult;
                // A null result means the load failed, and nothing is added to the simulation or
                // the list.
                var ship = Ship.TryLoad(filePath, true, playerIndex, false, false, _initToMax);
                if (ship != null)
                {
                    _game.Sim.Ships.Add(ship, false);
                    InitShip(ship, playerIndex, ships.Count);
                    ships.Add((ship.Metadata.ShipName, filePath, ship));
                    // Pausing keeps the new ship idle so the battle only starts through Go.
                    _game.Sim.Paused = true;
                    if (_autoCamera)
                    {
                        _game.Sim.Camera.ViewController.FocusOn(ship, false, false, false, false, false, true, true);
                        // Zoom covers the ship's diameter plus 2, e.g. radius 50 gives 102 by 102.
                        var zoom = ship.BlueprintParts.BoundingRadius * 2f + 2f;
                        _game.Sim.Camera.ViewController.ZoomToFit(new Vector2D(zoom, zoom), false);
                    }
                }
            }
        }

        private void InitShip(Ship ship, int playerIndex, int shipIndex)
        {
            ship.WorldCenter = new Vector2D(_playerDist * playerIndex, _shipDist * shipIndex);
            // Cancels the ship's own forward direction, then adds 180 degrees for player index 1
            // so the two sides face opposite ways.
            ship.WorldRotation = (Direction)(-(float)ship.ForwardDirection) + (float)Angle.OneEighty * playerIndex;
            // Each ship gets its own AI instance from the currently selected rule.
            ship.AI = _ai?.CreateAI();
        }

        private void OnSettingsMenuGui(QuickGui gui)
        {
            using (gui.MenuSubCategory(Strings.GetText("CreativeMode/TournamentHelper/AI")))
            {
                foreach (var ai in GameApp.Rules.ShipAIs.Values)
                {
                    // Selecting the current rule again changes nothing; a new rule affects only
                    // ships placed afterwards.
                    if (gui.MenuToggleItem(ToggleButton.Style.RadioButton, ai.NameKey.Text, _ai == ai) && _ai != ai)
                    {
                        _ai = ai;
                    }
                }
            }
            gui.MenuToggleItem(ToggleButton.Style.Checkbox, Strings.GetText("CreativeMode/TournamentHelper/InitToMax"), ref _initToMax);
            gui.MenuToggleItem(ToggleButton.Style.Checkbox, Strings.GetText("CreativeMode/TournamentHelper/AutoCamera"), ref _autoCamera);
            gui.Label(Strings.GetText("CreativeMode/TournamentHelper/AutoCameraLbl"), Quick.XmlFormatting, Quick.TextAlignLeft);

            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, Quick.DisableAutoHeight, Quick.Height(28f), Quick.AutoWidth))
            {
                gui.Label(Strings.GetText("CreativeMode/TournamentHelper/PlayerDistance"), Quick.AutoWidth, Quick.TextAlignLeft);
                // Distances are read only when a ship is placed, so editing them moves nothing
                // until the next add or Reset.
                gui.SingleEditField(ref _playerDist, Quick.Dock(DockMode.Right), Quick.AutoWidth, Quick.MinAutoWidth(100f));
            }

            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, Quick.DisableAutoHeight, Quick.Height(28f), Quick.AutoWidth))
            {
                gui.Label(Strings.GetText("CreativeMode/TournamentHelper/ShipDistance"), Quick.AutoWidth, Quick.TextAlignLeft);
                gui.SingleEditField(ref _shipDist, Quick.Dock(DockMode.Right), Quick.AutoWidth, Quick.MinAutoWidth(100f));
            }
        }

        private void OnAutomateCamera(object sender, EventArgs eventArgs)
        {
            // The hotkey toggles framing even while paused, but framing itself waits for play.
            if (Inputs.CreativeMode.AutoTournamentCamera.WasPressed)
            {
                _autoCamera = !_autoCamera;
            }
            // No framing during setup or when a side is empty.
            if (!_autoCamera || _game.Sim.Paused || _player1Ships.Count == 0 || _player2Ships.Count == 0)
            {
                return;
            }
            BoundCurrentShips();
        }

        private void BoundCurrentShips()
        {
            // Pooled set returned when the method exits; a set keeps a ship that is both
            // significant and a target from counting twice.
            using var ships = TempHashSet<Ship>.Alloc();
            void addExistingSignificantShip(Ship ship)
            {
                if (ship.Exists && ship.IsSignificant)
                {
                    ships.Add(ship);

                    // An attack target is included even when it is not significant, so both
                    // combatants stay in view.
                    if (ship.Commands.CurrentCommand is AttackCommand attackCommand
                        && attackCommand.Target is Ship targetShip
                        && targetShip.Exists)
                    {
                        ships.Add(targetShip);
                    }
                }
            }

            foreach (var ship in _game.Sim.Ships.SignificantShips)
            {
                addExistingSignificantShip(ship);
            }
            // Listed ships still pass the same existence and significance test.
            foreach (var (_, _, ship) in _player1Ships)
            {
                addExistingSignificantShip(ship);
            }
            foreach (var (_, _, ship) in _player2Ships)
            {
                addExistingSignificantShip(ship);
            }

            // With nothing to frame the camera is left as it is.
            if (ships.Count == 0)
            {
                return;
            }

            //Calculate combined bounds, focus on those, and zoom to fit
            Rect? compoundRect = null;
            // Union of bounding boxes, e.g. radius-50 ships at x=0 and x=400 give x from -50 to
            // 450: width 500, center 200.
            foreach (var ship in ships)
            {
                var rect = ship.WorldBoundingCircle.BoundingRect;
                if (compoundRect == null)
                {
                    compoundRect = rect;
                }
                else
                {
                    compoundRect = Rect.BoundRects(compoundRect.Value, rect);
                }
            }

            if (compoundRect != null)
            {
                _game.Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(compoundRect.Value.Center, null, null), false, false, false, false, false, true, true);
                _game.Sim.Camera.ViewController.ZoomToFit(new Vector2D(compoundRect.Value.Width, compoundRect.Value.Height), false);
            }
        }

        private void ClearBattlefield()
        {
            using (var ships = TempList<Ship>.Alloc())
            {
                // Copying first lets ships be removed without changing the collection being
                // enumerated.
                ships.AddRange(_game.Sim.Ships);
                foreach (var ship in ships)
                {
                    _game.Sim.Ships.Remove(ship, dispose: true, handleLostShip: false);
                }
            }

            using (var bullets = TempList<Bullet>.Alloc())
            {
                // Same copy-then-remove pattern for bullets, so no shot from the earlier fight
                // survives.
                bullets.AddRange(_game.Sim.Bullets);
                foreach (var bullet in bullets)
                {
                    _game.Sim.Bullets.Remove(bullet);
                }
            }
        }

        /// <summary>
        /// Ships are reloaded from file rather than reused; a failed load leaves the old, removed
        /// instance in its slot, and rows keep their index so gaps are not closed.
        /// </summary>
        private void ReAddShips(List<(string Name, string FilePath, Ship Ship)> ships, int playerIndex)
        {
            for (int i = 0; i < ships.Count; i++)
            {
                var (name, filePath, existingShip) = ships[i];
                var ship = Ship.TryLoad(filePath, true, playerIndex, false, false, _initToMax);
                if (ship != null)
                {
                    _game.Sim.Ships.Add(ship, false);
                    InitShip(ship, playerIndex, i);
                    ships[i] = (name, filePath, ship);
                }
            }
        }
    }
}
