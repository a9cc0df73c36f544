/*
 * Shows a top-centre HUD window while the local player has an FTL destination chosen, and lets
 * them start or cancel the jump. Every frame, OnUpdatingUIState decides whether the window shows,
 * enables the jump button from fuel cost and ship readiness, and keeps one ShipStatus tile per
 * local significant ship in step with the sim's ship list. When every ship holding a jump command
 * becomes ready, it plays a sound once and may start the jump automatically. Cancelling clears the
 * destination and sends networked input that removes the ships' FTL jump commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Garvetix.Localization;
using Halfling.Gui.Animation;
using Halfling.Gui.Triggers;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Starts hidden; OnUpdatingUIState sets its visibility every frame, so nothing else needs to
    /// show or hide it.
    /// </summary>
    class FtlJumpGui : WindowBox
    {

        public Simulation.SimRoot Sim
        {
            get
            {
                return Game.Sim;
            }
        }
        public GameRoot Game { get; }


        private readonly Button _jumpBtn;

        /// <summary>
        /// One tile per displayed ship, kept equal to LocalPlayerSignificantShips only while the
        /// window is rendering; emptied when it is not.
        /// </summary>
        private readonly Dictionary<Ship, ShipStatus> _ships =
            new Dictionary<Ship, ShipStatus>();

        /// <summary>
        /// Readiness from the previous frame, so the ready sound plays only when readiness goes
        /// from false to true, not every frame.
        /// </summary>
        private bool _wereAllShipsReadyToJump;

        public FtlJumpGui(GameRoot game, GameGui gameGui)
            : base(WidgetRules.Instance.FixedWindowBox)
        {
            if (game == null) throw new ArgumentNullException("game");
            if (gameGui == null) throw new ArgumentNullException("gameGui");

            Game = game;

            // Inactive until the per-frame check finds a jump possible.
            SelfActive = false;
            Name = "FtlJumpGui";
            AnchorRect = AnchorPresets.TopCenter;
            Y = 10f;
            Height = 155f;
            AutoSize.AutoWidthMode = AutoSizeMode.Stretch;
            AutoSize.AutoHeightMode = AutoSizeMode.Stretch;
            AutoSize.MinHeight = Height;
            AutoSize.Anchor = new Vector2(0.5f, 0f);
            AutoSize.Bounds = new PaddedRectProvider(gameGui.ScaledBoundsProvider, new Borders(150, 0, 150, 0));
            // The player cannot resize, drag or close this window; it goes away only when the jump
            // conditions stop holding.
            ResizeController.SelfActive = false;
            DragController.SelfActive = false;
            TitleBox.NineSlice.Flags = NineSliceFlags.None;
            CloseButton.SelfActive = false;
            TitleLabel.TextProvider = Strings.KeyString("Hud/FtlGuiTitle");
            TitleLabel.TextRenderer.OversizeMode = OversizeMode.Scale;
            TitleLabel.AutoSize.AutoHeightMode = AutoSizeMode.Stretch;
            TitleLabel.AutoSize.MinHeight = TitleBox.Height;
            TitleBox.AutoSize.AutoHeightMode = AutoSizeMode.Stretch;
            TitleBox.AutoSize.MinHeight = TitleBox.Height;
            Children.BorderPadding = new Borders(0, 0, 0, 10);
            Children.ClipPadding = new Borders(10, 0, 10, 0);
            Children.WidgetPadding = new Vector2(10, 10);
            // Ship tiles flow left to right beside the jump box docked on the left.
            Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;

            var jumpBox = new LayoutBox();
            jumpBox.DockMode = DockMode.Left;
            jumpBox.Width = 140f;
            jumpBox.NineSlice.Flags = NineSliceFlags.None;
            jumpBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            jumpBox.Children.BorderPadding = new Borders(0, 0, 10, 10);
            jumpBox.Children.WidgetPadding = new Vector2(10, 10);
            DockedChildren.Add(jumpBox);

            _jumpBtn = new Button();
            _jumpBtn.Height = 70f;
            _jumpBtn.ToolTips.TextProvider = Strings.KeyString("Hud/FtlDoJumpTip");
            _jumpBtn.Hotkey = Inputs.Game.DoFtlJump;
            // XML formatting is on in every button state because the jump text carries fuel markup
            // from ToXmlFuelCostString.
            _jumpBtn.StateNormalTextRenderer.XmlFormatting = true;
            _jumpBtn.StateHighlightedTextRenderer.XmlFormatting = true;
            _jumpBtn.StatePressedTextRenderer.XmlFormatting = true;
            _jumpBtn.StateDisabledTextRenderer.XmlFormatting = true;
            _jumpBtn.Clicked += OnJumpClicked;
            jumpBox.AddChild(_jumpBtn);

            var cancelBtn = new Button(WidgetRules.Instance.BadButton);
            cancelBtn.Height = 30f;
            cancelBtn.TextProvider = Strings.KeyString("Hud/FtlCancelJump");
            cancelBtn.ToolTips.TextProvider = Strings.KeyString("Hud/FtlCancelJumpTip");
            cancelBtn.Hotkey = Inputs.Game.CancelFtlJump;
            cancelBtn.Clicked += OnCancelClicked;
            jumpBox.AddChild(cancelBtn);
            
            // While showing or hiding over 0.3 seconds, both influencers scale with 1 - weight: at
            // weight 0.5 the window is half faded and sits 25 units above its place, and at full
            // weight neither has any effect.
            Triggers.Add(new WidgetSelfActiveTweenTrigger(
                (widget, weightFunc) =>
                {
                    widget.Animator.AddActiveInfluencer(new ColorInfluencer(
                        Color.TransparentWhite,
                        () => 1f - weightFunc(),
                        true));
                    widget.Animator.AddActiveInfluencer(new OffsetInfluencer(
                        new Vector2(0f, -50f),
                        () => 1f - weightFunc(),
                        true));
                })
            {
                InTime = 0.3f,
                OutTime = 0.3f,
                DontAnimateAtFull = true
            });

            // Runs every frame before input, driving visibility, button state and the ship tiles.
            BeforeFrameInput += OnUpdatingUIState;
        }

        void OnUpdatingUIState(object sender, EventArgs e)
        {
            // Jumping is offered only when no node jump is under way, the map is fully closed, a
            // destination exists and inputs are not required to go over the network.
            var canJump = !Game.IsDoingNodeJump && Game.MapDisplayFactor <= 0 && Game.DestinationMapNode != null &&
                          !Game.NetManager.RequiresNetworkedInputs;

            SelfActive = canJump;
            
            var totalCost = Game.DestinationMapNode != null ? Sim.GetTotalFtlJumpFuelCost(Game.DestinationMapNode.Displayed) : 0;
            // The button accepts input only if saving is not blocked, the fuel covers the total
            // cost and at least one ship is already ready.
            _jumpBtn.SelfInputActive = !Game.IsGameSavingBlocked && totalCost <= Game.LocalPlayerState.FtlFuel && Sim.Ships.LocalPlayerSignificantShips.Any(s => s.Ftl.IsReadyToJump);
            _jumpBtn.Text = Strings.FormatText("Hud/FtlDoJumpFmt", totalCost.ToXmlFuelCostString(Game, null));

            // Once no ship still shows a jump command, for example after each ship's command is
            // cleared elsewhere, cancelling clears the destination, so the next frame hides the
            // window.
            if (!Game.IsDoingNodeJump && !Sim.Ships.LocalPlayerSignificantShips.Any(s => s.Commands.CurDisplayedCommand is FtlJumpCommand))
            {
                OnCancelClicked(null, null);
            }

            if (IsRenderingActive)
            {
                // The set named removedShips actually gathers the ships present this frame; tiles
                // for ships missing from it are then dropped.
                using (var removedShips = TempHashSet<Ship>.Alloc())
                {
                    foreach (var ship in Sim.Ships.LocalPlayerSignificantShips)
                    {
                        removedShips.Add(ship);
                    }

                    // Ships to drop are gathered first so the dictionary is not changed while its
                    // keys are being enumerated.
                    using (var shipsToRemove = TempList<Ship>.Alloc())
                    {
                        foreach (var ship in _ships.Keys)
                        {
                            if (!removedShips.Contains(ship))
                            {
                                shipsToRemove.Add(ship);
                            }
                        }

                        foreach (var ship in shipsToRemove)
                        {
                            Children.Remove(_ships[ship]);
                            _ships.Remove(ship);
                        }

                        // Any current ship without a tile gets a new one, added both to the layout
                        // and to the map.
                        foreach (var ship in removedShips)
                        {
                            if (!_ships.ContainsKey(ship))
                            {
                                var status = new ShipStatus(Game, ship);
                                Children.Add(status);
                                _ships.Add(ship, status);
                            }
                        }

                        // Ships without a jump command are ignored here, so a ship whose jump was
                        // cancelled does not hold back the ready sound or an auto jump.
                        var allReady = AreAllShipsReadyToJump(true);
                        if (allReady && !Game.IsDoingNodeJump && _jumpBtn.SelfInputActive)
                        {
                            if (!_wereAllShipsReadyToJump)
                            {
                                App.Audio.Play(
                                    Sim.Rules.SimGui.FtlReadySound,
                                    AudioGroups.Interface);
                            }

                            // With auto jump enabled, the jump starts as soon as every commanded
                            // ship is ready and the button is enabled.
                            if (Settings.AutoFtlJump && !Game.IsDoingNodeJump)
                            {
                                Game.DoLocalPlayerFtlJump();
                            }
                        }
                        // Stored on every rendering frame, even when the jump conditions fail, so
                        // the sound plays again after readiness is lost and regained.
                        _wereAllShipsReadyToJump = allReady;
                    }
                }
            }
            else
            {
                // When not rendering, all tiles are dropped and built anew once rendering resumes.
                foreach (var ship in _ships.Values)
                {
                    Children.Remove(ship);
                }
                _ships.Clear();
            }

        }

        /// <summary>
        /// Uses the strict check, in which every ship must be ready whether or not it has a
        /// command, and asks for confirmation otherwise; the node jump state is checked again after
        /// the await because it can change while the dialog is open.
        /// </summary>
        private async void OnJumpClicked(object sender, EventArgs e)
        {
            if (!AreAllShipsReadyToJump(false))
            {
                var result = await TwoButtonDialog.Show(Strings.GetText("Hud/FtlShipsNotReady"));
                if (result == TwoButtonDialog.DialogResponse.UserCanceled) return;
            }

            if (!Game.IsDoingNodeJump)
            {
                Game.DoLocalPlayerFtlJump();
            }
        }

        /// <summary>
        /// Every ClearCommands input for ships showing a jump command is bundled into one multi
        /// input and enqueued through the net manager rather than applied directly.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs e)
        {
            Game.DestinationMapNode = null;
            var input = new MPMultiInput();
            foreach (var ship in Sim.Ships.LocalPlayerSignificantShips)
            {
                if (ship.Commands.CurDisplayedCommand is FtlJumpCommand)
                {
                    input.SubInputs.Add(MPRemoveCommandInput.ClearCommands(ship));
                }
            }
            Game.NetManager.EnqueueInput(input);
        }

        /// <summary>
        /// With onlyWithCommands, a ship that holds no jump command counts as ready. Example: ship
        /// A ready with a command and ship B not ready without one gives true; with false the same
        /// ships give false. With no ships, All returns true.
        /// </summary>
        private bool AreAllShipsReadyToJump(bool onlyWithCommands)
        {
            if (Game.DestinationMapNode == null) return false;
            if (onlyWithCommands)
            {
                return Sim.Ships.LocalPlayerSignificantShips.All(s => s.Ftl.IsReadyToJump ||
                    !(s.Commands.CurDisplayedCommand is FtlJumpCommand));
            }
            else
            {
                return Sim.Ships.LocalPlayerSignificantShips.All(s => s.Ftl.IsReadyToJump);
            }
        }

        /// <summary>
        /// A tile for one ship, stacked from top to bottom: fuel cost label, clickable ship logo
        /// and status label.
        /// </summary>
        class ShipStatus : Widget
        {
            private readonly GameRoot _game;
            private readonly Ship _ship;

            private readonly Label _statusLbl;
            private readonly Label _costLbl;

            public ShipStatus(GameRoot game, Ship ship)
            {
                if (game == null) throw new ArgumentNullException("game");
                if (ship == null) throw new ArgumentNullException("ship");

                _game = game;
                _ship = ship;

                Width = 75f;
                Height = 109f;
                
                _costLbl = new Label();

                _costLbl.Rect = new Rect(0, 0, Width, 20);
                _costLbl.TextRenderer.XmlFormatting = true;
                _costLbl.TextRenderer.VAlignment = VAlignment.Center;
                _costLbl.TextRenderer.FontSize = 16;
                _costLbl.TextRenderer.OversizeMode = OversizeMode.ScaleDown;
                // Each label and the logo are attached as single-child components and placed by
                // fixed rects, each one below the previous.
                Components.Add(new WidgetSingleChild<Label>(this, _costLbl));
                
                var shipLogoBtn = new ShipLogoButton(game, ship, Settings.GetCurrentPlayerColor);
                shipLogoBtn.Rect = new Rect(0, _costLbl.Bottom, Width, Width);
                shipLogoBtn.StateNormalNineSlice.Flags = NineSliceFlags.None;
                shipLogoBtn.StateHighlightedNineSlice.Flags = NineSliceFlags.None;
                shipLogoBtn.StatePressedNineSlice.Flags = NineSliceFlags.None;
                shipLogoBtn.StateDisabledNineSlice.Flags = NineSliceFlags.None;
                shipLogoBtn.Clicked += OnShipLogoClicked;
                Components.Add(new WidgetSingleChild<ShipLogoButton>(this, shipLogoBtn));

                _statusLbl = new Label();

                _statusLbl.Rect = new Rect(0, shipLogoBtn.Bottom, Width, 20);
                _statusLbl.TextRenderer.XmlFormatting = true;
                _statusLbl.TextRenderer.VAlignment = VAlignment.Center;
                _statusLbl.TextRenderer.FontStyle = FontStyle.Bold;
                Components.Add(new WidgetSingleChild<Label>(this, _statusLbl));

                // Updated before every frame's input and once right away, so the first frame
                // already shows text.
                BeforeFrameInput += OnUpdateStatus;
                OnUpdateStatus(null, null);
            }

            private void OnUpdateStatus(object sender, EventArgs e)
            {
                // Once the ship has left the sim, both labels keep their last text.
                if (!_ship.ExistsInSim(_game.Sim)) return;

                // A ship without FTL drives, or one that cannot execute commands, shows the no-FTL
                // text before its command is even checked.
                if (!_ship.Ftl.HasFtlDrives || !_ship.Commands.CanExecuteCommands)
                {
                    _statusLbl.Text = Strings.GetText("Hud/FtlStatusNoFtl");
                }
                else if (_ship.Commands.CurDisplayedCommand is FtlJumpCommand)
                {
                    if (_ship.Ftl.IsReadyToJump)
                    {
                        _statusLbl.Text = Strings.GetText("Hud/FtlStatusReady");
                    }
                    else
                    {
                        // Progress is truncated to a whole percent, so 0.437 shows as 43.
                        _statusLbl.Text = Strings.FormatText("Hud/FtlStatusPercentFmt", (int)(_ship.Ftl.FtlReadinessProgress * 100f));
                    }
                }
                else
                {
                    _statusLbl.Text = Strings.GetText("Hud/FtlStatusCanceled");
                }

                // With no destination the cost label is left as it was; without drives it is
                // hidden.
                if (_ship.Game.DestinationMapNode != null)
                {
                    if (_ship.Ftl.HasFtlDrives)
                    {
                        _costLbl.SelfActive = true;
                        _costLbl.Text = _ship.Ftl.GetTotalFtlJumpFuelCost(_ship.Game.DestinationMapNode.Displayed).ToXmlFuelString(_costLbl.TextRenderer.FontSize);
                    }
                    else
                    {
                        _costLbl.SelfActive = false;
                    }
                }
            }

            private void OnShipLogoClicked(object sender, EventArgs e)
            {
                // With the append modifier held, the ship is added to the current selection and a
                // sound plays; otherwise it becomes the only selected ship and the camera focuses
                // on it.
                if (Inputs.Game.AppendSelection)
                {
                    _ship.Sim.PlayerInput.SelectedShips.Add(_ship);
                    App.Audio.Play(_ship.Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
                }
                else
                {
                    _ship.Sim.PlayerInput.SelectSingleShip(_ship, true);
                    _ship.Sim.Camera.ViewController.FocusOn(_ship, false, false, false, true, Inputs.View.FocusCursorMode, true, false, true);
                }
            }
        }
    }
}
