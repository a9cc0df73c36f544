/*
 * Draws the simulation view's per-frame helper graphics: the ship grid, command paths, part
 * selection boxes, part overlays, shield arcs, the attack context ring, prohibited zones,
 * blueprints and redprints. The constructor hooks three handlers. OnBeforeDraw steps the
 * background dim progress, while OnDrawUnderlays and OnDrawOverlays read the player input state
 * and call the draw helpers in a fixed order. Several opacities (dim, grid, prohibited zones,
 * blueprints, redprints) are stepped toward 0 or 1 from a Show flag and a transition duration, so
 * toggling a flag fades rather than switches. Four counters advance at fixed points in the passes
 * so callers can await a stage of coming frames, and both passes return early when there is no
 * game or the GUI root widget is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation
{
    internal partial class SimOverlayRenderer
    {
        public const float SELECTION_CIRCLE_INFLATE = 1f;
        public const float TARGET_CIRCLE_INFLATE = 0.5f;

        /// <summary>
        /// Cleared at the start of each underlay pass that gets past the game and GUI check, so
        /// entries added during a frame last only until the next such pass.
        /// </summary>
        public HashSet<Ships.Ship> FollowCirclesRendered { get; } = new HashSet<Ships.Ship>();

        /// <summary>
        /// Counters bumped once per pass at fixed points: before-underlays after the ship grid but
        /// before selection and command underlays, after-underlays after prohibited zones,
        /// before-overlays right after the GUI check, and after-overlays before the selection
        /// state's overlay. The Until methods hand their count to UntilDelta on these queues. A
        /// pass that returns early bumps none of them.
        /// </summary>
        private readonly Halfling.Async.UntilValueTaskQueue<int> _beforeDrawUnderlaysTasks = new Halfling.Async.UntilValueTaskQueue<int>();
        private readonly Halfling.Async.UntilValueTaskQueue<int> _afterDrawUnderlaysTasks = new Halfling.Async.UntilValueTaskQueue<int>();
        private readonly Halfling.Async.UntilValueTaskQueue<int> _beforeDrawOverlaysTasks = new Halfling.Async.UntilValueTaskQueue<int>();
        private readonly Halfling.Async.UntilValueTaskQueue<int> _afterDrawOverlaysTasks = new Halfling.Async.UntilValueTaskQueue<int>();

        private readonly Halfling.Graphics.Text.TextRenderer _shipNameText;
        private readonly Halfling.Graphics.Text.TextRenderer _partControlGroupsText;

        /// <summary>
        /// Progress of the background dim, stepped toward 1 while DimBackground is set and toward 0
        /// otherwise in OnBeforeDraw. It scales BackgroundDimOpacity and darkens unselected ships
        /// in GetShipColorFactor.
        /// </summary>
        private float _backgroundDimT;

        /// <summary>
        /// Raised from OnDrawOverlays outside the miniview, after blueprints and redprints are
        /// drawn and before the ship mouseover overlays.
        /// </summary>
        public event EventHandler<EventArgs> DrawingCustomOverlays;

        #region Properties
        public SimRoot Sim { get; }
        public Game.GameRoot Game
        {
            get { return Sim.Game; }
        }
        public SimGuiRules Rules
        {
            get { return Sim.Rules.SimGui; }
        }
        public bool ShowProhibitedZones { get; set; }
        /// <summary>
        /// These opacities have private setters and are stepped only by the draw handlers from
        /// their matching Show flags: prohibited zones in whichever pass draws them, blueprints and
        /// redprints at the end of each overlay pass.
        /// </summary>
        public float ProhibitedZoneOpacity { get; private set; }
        public bool ShowBlueprints { get; set; }
        public float BlueprintOpacity { get; private set; }
        public bool ShowRedprints { get; set; }
        public float RedprintOpacity { get; private set; }
        public bool ShowShipGrid { get; set; }
        public float ShipGridOpacity { get; private set; }
        public float BackgroundDimOpacity
        {
            get
            {
                // Linear in the dim progress. With a rule opacity of 0.6 and _backgroundDimT at
                // 0.5 this yields 0.3, and at 0 it is fully transparent.
                return Halfling.Mathx.Lerp(0.0f, Rules.BackgroundDimOpacity, _backgroundDimT);
            }
        }
        public bool DimBackground { get; set; }
        #endregion

        /// <summary>
        /// Rejects a null sim, builds the two text renderers, and subscribes the three handlers
        /// that every draw helper in the class is reached from.
        /// </summary>
        public SimOverlayRenderer(SimRoot sim)
        {
            if (sim == null)
            {
                throw new ArgumentNullException(nameof(sim));
            }
            Sim = sim;
            // Name text: shadow font with the label's size and colour, centred horizontally and
            // anchored at its top, unclipped, with XML formatting and orthographic transforms.
            _shipNameText = new Halfling.Graphics.Text.TextRenderer("", Halfling.Geometry.IntRect.Zero, Halfling.Graphics.PerformanceMode.Dynamic)
            {
                Font = Gui.WidgetRules.Instance.ShadowFont,
                HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                Clip = false,
                UseOrthographicTransforms = true,
                XmlFormatting = true,
                FontSize = Gui.WidgetRules.Instance.Label.TextRenderer.FontSize,
                Color = Gui.WidgetRules.Instance.Label.TextRenderer.Color,
            };
            // Control-group text: bold, centred and anchored at its bottom, unclipped, on a black
            // background at half alpha, without orthographic transforms.
            _partControlGroupsText = new Halfling.Graphics.Text.TextRenderer("", Halfling.Geometry.IntRect.Zero, Halfling.Graphics.PerformanceMode.Dynamic)
            {
                HAlignment = Halfling.Graphics.Text.HAlignment.Center,
                VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
                Clip = false,
                UseOrthographicTransforms = false,
                BackgroundColor = new Halfling.Graphics.Color(0.0f, 0.0f, 0.0f, 0.5f),
                FontStyle = Halfling.Graphics.Text.FontStyle.Bold,
            };
            Sim.BeforeDraw += OnBeforeDraw;
            Sim.Rendering.UnderlayHook.AfterDraw += OnDrawUnderlays;
            Sim.Rendering.OverlayHook.AfterDraw += OnDrawOverlays;
        }

        /// <summary>
        /// Tint for a ship: white blended toward the rule's darken colour by the blueprint opacity,
        /// or, for an unselected ship, by the larger of that and the dim progress. With
        /// BlueprintOpacity 0.2 and _backgroundDimT 0.7, an unselected ship uses 0.7 and a selected
        /// one 0.2, so selected ships stay brighter while the background dims.
        /// </summary>
        public Halfling.Graphics.Color GetShipColorFactor(Ships.Ship ship)
        {
            float blueprintOpacity = BlueprintOpacity;
            if (!ship.IsSelected)
            {
                blueprintOpacity = Halfling.Mathx.Max(blueprintOpacity, _backgroundDimT);
            }
            return Halfling.Graphics.Color.Lerp(Halfling.Graphics.Color.White, Rules.ShipDarkenColor, blueprintOpacity);
        }

        /// <summary>
        /// Each of these returns a task from its counter queue, passing count as the delta; the
        /// counter fields note where each one advances.
        /// </summary>
        public System.Threading.Tasks.Task UntilBeforeDrawUnderlays(int count = 1)
        {
            return _beforeDrawUnderlaysTasks.UntilDelta(count);
        }
        public System.Threading.Tasks.Task UntilAfterDrawUnderlays(int count = 1)
        {
            return _afterDrawUnderlaysTasks.UntilDelta(count);
        }
        public System.Threading.Tasks.Task UntilBeforeDrawOverlays(int count = 1)
        {
            return _beforeDrawOverlaysTasks.UntilDelta(count);
        }
        public System.Threading.Tasks.Task UntilAfterDrawOverlays(int count = 1)
        {
            return _afterDrawOverlaysTasks.UntilDelta(count);
        }

        /// <summary>
        /// Only advances the dim progress, using DeltaTime over BackgroundTransitionDuration as the
        /// step. With a 0.5 s duration and a 1/60 s frame, each step is about 0.033.
        /// </summary>
        private void OnBeforeDraw(object sender, Halfling.Scene2D.DrawEventArgs e)
        {
            if (DimBackground)
            {
                _backgroundDimT = Halfling.Mathx.MoveToward(_backgroundDimT, 1.0f, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
            }
            else
            {
                _backgroundDimT = Halfling.Mathx.MoveToward(_backgroundDimT, 0.0f, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
            }
        }

        /// <summary>
        /// Underlay pass: steps the grid opacity and draws the grid. Outside the miniview it then
        /// draws the selection state's underlay, custom underlays, command paths, selection
        /// circles, part component underlays and the attack context ring. Last come the prohibited
        /// zones, while blueprints are not fully shown.
        /// </summary>
        private void OnDrawUnderlays(object sender, Halfling.Scene2D.DrawEventArgs e)
        {
            // A sim outside a game (a menu backdrop) has no GUI and draws no helpers.
            if (Game == null || !Game.Gui.RootWidget.SelfActive)
            {
                return;
            }

            FollowCirclesRendered.Clear();

            // The grid fades over its own GridTransitionDuration and is drawn while its opacity is
            // above 0, so it keeps drawing through a fade-out.
            if (ShowShipGrid)
            {
                ShipGridOpacity = Halfling.Mathx.MoveToward(ShipGridOpacity, 1.0f, App.Clock.DeltaTime / Rules.GridTransitionDuration);
            }
            else
            {
                ShipGridOpacity = Halfling.Mathx.MoveToward(ShipGridOpacity, 0.0f, App.Clock.DeltaTime / Rules.GridTransitionDuration);
            }

            if (ShipGridOpacity > 0.0f)
            {
                DrawSelectedShipGrid();
            }

            _beforeDrawUnderlaysTasks.Value++;

            // The miniview skips every input-driven helper; the grid above and the prohibited
            // zones below still draw in it.
            if (!Sim.Rendering.IsRenderingMiniview)
            {

                Game.Gui.GetSelectionState(false)?.DrawUnderlay();
                DrawingCustomUnderlays?.Invoke(this, EventArgs.Empty);

                // Input flags are read once and shared by the helpers below: whether selected
                // items are shown, append and widget modes, focus mode and the part input mode.
                Sim.PlayerInput.GetPlayerInputState(out var showSelected, out var appendMode, out var widgetMode, out var focusMode, out var partsMode);

                // && binds tighter than ||, so paths draw when player control is on, or when the
                // show-all-commands setting is on and no ship toolbox is open.
                if (Sim.PlayerInput.IsPlayerControlEnabled ||
                    Settings.ShowAllCommands && !Game.Gui.ShipGui.HasOpenToolbox)
                {
                    DrawCommandUnderlays(showSelected, appendMode, widgetMode, focusMode);
                }

                DrawShipSelectionCircles(showSelected, focusMode, partsMode);

                if (Sim.PlayerInput.IsPlayerControlEnabled)
                {
                    // Uses the camera node's world scale, while the command helpers read
                    // Sim.Camera.UniformScale.
                    DrawPartComponentUnderlays(e.Camera.Node.WorldUniformScale);
                }

                if (!focusMode)
                {
                    DrawContextCircle();
                }
            }

            // Zones are stepped and drawn here only while BlueprintOpacity is below 1, and
            // OnDrawOverlays takes 1 and above. BlueprintOpacity changes only at the end of
            // OnDrawOverlays, after its own check, so for a given value just one pass handles the
            // zones: in the underlay layer while blueprints are fading, in the overlay layer once
            // they are fully shown.
            if (BlueprintOpacity < 1.0f)
            {
                if (ShowProhibitedZones)
                {
                    ProhibitedZoneOpacity = Halfling.Mathx.MoveToward(ProhibitedZoneOpacity, 1.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
                }
                else
                {
                    ProhibitedZoneOpacity = Halfling.Mathx.MoveToward(ProhibitedZoneOpacity, 0.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
                }

                if (ProhibitedZoneOpacity > 0.0f)
                {
                    // When no single ship is selected this is null and nothing draws, though the
                    // opacity still steps.
                    var focusedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                    focusedShip?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
                }
            }

            _afterDrawUnderlaysTasks.Value++;
        }
        /// <summary>
        /// Draws a unit grid over the single selected ship's MaxBorders in ship-local space, one
        /// line per integer from edge to edge inclusive; Left -2 and Right 2 give five vertical
        /// lines. The colour blends from the live-mode to the blueprint-mode colour by
        /// BlueprintOpacity, and its alpha is scaled by the grid opacity, so the grid fades with
        /// both.
        /// </summary>
        private void DrawSelectedShipGrid()
        {
            Ships.Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship == null)
            {
                return;
            }

            IntRect bounds = ship.Rules.MaxBorders;

            Color lineColor = Color.Lerp(Rules.ShipGridLiveModeColor, Rules.ShipGridBlueprintModeColor, BlueprintOpacity);
            lineColor.A *= ShipGridOpacity;

            // The pushed transform is undone when the using block ends, so the lines are given in
            // the ship's own cell coordinates.
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                App.Graphics.SetToMaterial(null);
                for (int x = bounds.Left; x <= bounds.Right; x++)
                {
                    Vector2 top = new Vector2(x, bounds.Top);
                    Vector2 bottom = new Vector2(x, bounds.Bottom);
                    App.Graphics.Draw(new Seg(new Segment(ref top, ref bottom), lineColor));
                }
                for (int y = bounds.Top; y <= bounds.Bottom; y++)
                {
                    Vector2 left = new Vector2(bounds.Left, y);
                    Vector2 right = new Vector2(bounds.Right, y);
                    App.Graphics.Draw(new Seg(new Segment(ref left, ref right), lineColor));
                }
            }

        }
        /// <summary>
        /// Two blocks: hover previews for commandable ships under the selection rectangle, then
        /// either every ship the local player can command (show-all setting) or the selected
        /// command-executable ships, with any pending command preview. DrawCommandOverlays mirrors
        /// these conditions step for step.
        /// </summary>
        private void DrawCommandUnderlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
        {
            float camScale = Sim.Camera.UniformScale;
            float pixelToWorldScale = Sim.PixelToWorldScale;

            // Hover previews are skipped in focus mode, under the show-all setting, and when
            // exactly one ship is selected and the rectangle covers some of its parts.
            if (!focusMode && !Settings.ShowAllCommands &&
                (Sim.PlayerInput.SelectedShips.Count != 1 || !Sim.PlayerInput.HasPartsInSelectionRect(Sim.PlayerInput.SelectedShips[0])))
            {

                using (var ships = Halfling.Pooling.TempList<Ships.Ship>.Alloc())
                {
                    Sim.PlayerInput.GetCommandableShipsInSelectionRect(ships);
                    foreach (var ship in ships)
                    {
                        // With showSelected on, selected ships are left out of the hover previews.
                        if (!showSelected || !Sim.PlayerInput.SelectedShips.Contains(ship))
                        {
                            ship.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, false);
                        }
                    }
                }
            }

            // Requires that no parts are selected, so selecting parts hides the selected ships'
            // command paths.
            if (Settings.ShowAllCommands ||
                (showSelected && Sim.PlayerInput.SelectedShips.Count > 0 && Sim.PlayerInput.SelectedParts.Count == 0))
            {
                var ships = Settings.ShowAllCommands ? Sim.Ships.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer) : Sim.PlayerInput.SelectedCommandExecutableShips;
                foreach (var ship in ships)
                {
                    // A valid pending command is previewed. In append mode it is drawn after the
                    // ship's existing queue, from NextDisplayedCommandOrigin, so it chains onto
                    // the last displayed command. Otherwise it is drawn from the ship's centre,
                    // and the existing queue is not drawn.
                    if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out var command) && command.IsValid())
                    {
                        if (appendMode)
                        {
                            ship.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, widgetMode && ship.IsSelected);
                            command.DrawUnderlay(ship.Commands.NextDisplayedCommandOrigin, Sim.WorldMouseLoc, camScale, pixelToWorldScale, false, true);
                        }
                        else
                        {
                            command.DrawUnderlay(ship.WorldCenter, Sim.WorldMouseLoc, camScale, pixelToWorldScale, widgetMode, true);
                        }
                    }
                    else
                    {
                        // With no valid pending command, only the existing commands draw, and only
                        // selected ships in widget mode get widgets.
                        ship.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, widgetMode && ship.IsSelected);
                    }
                }
            }
        }
        /// <summary>
        /// Draws boxes for selected and hovered parts, status bars for a lone hovered part, and
        /// sets the part tooltip target. Focus mode works on a single ship the camera is tied to;
        /// otherwise partsMode decides which ships' parts under the rectangle are gathered and
        /// whether they get tentative boxes.
        /// </summary>
        private void DrawPartSelectionBoxes(bool showSelected, bool appendMode, bool focusMode, PartInputMode partsMode)
        {
            // Selected part boxes and bars show in append mode, or when selected items are shown,
            // the grid is not fully faded in and the selection input is not held.
            if ((showSelected && ShipGridOpacity < 1.0f && !Input.Inputs.Game.Selection) || appendMode)
            {
                DrawSelectedPartBoxes();
                DrawSelectedPartStatusBars();
            }

            using (var ships = Halfling.Pooling.TempList<Ships.Ship>.Alloc())
            {
                Sim.PlayerInput.GetShipsInSelectionRect(ships, focusMode);
                if (focusMode)
                {
                    if (ships.Count == 1)
                    {
                        // Focus boxes need the camera tied to that ship, either as its frame of
                        // reference or inside its bounding circle.
                        if (Sim.Camera.ViewController.FrameOfReference == ships[0] ||
                            ships[0].WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
                        {
                            using (var parts = Halfling.Pooling.TempList<Ships.Parts.Part>.Alloc())
                            {
                                Sim.PlayerInput.GetPartsInSelectionRect(ships[0], parts);
                                foreach (var part in parts)
                                {
                                    Rect bounds = Rect.CenteredOn(part.WorldCenter, part.Size);
                                    Rules.FocusPartNineSlice.Draw(bounds, part.Ship.Rotation);
                                }
                                // Status bars and the tooltip apply only to exactly one part, and
                                // only while the selection input is not held.
                                if (!Input.Inputs.Game.Selection && parts.Count == 1)
                                {
                                    DrawStatusBarsFor(parts[0]);
                                    if (Settings.PartToolTips)
                                    {
                                        Game.Gui.GameObjectForToolTip = parts[0];
                                    }
                                }
                            }
                        }
                        else if (!Input.Inputs.Game.Selection && ships[0].IsSelected)
                        {
                            // For a selected ship without that camera tie, only the tooltip is
                            // set, from the part under the cursor rather than from the rectangle.
                            var part = Sim.PlayerInput.GetPartUnderCursor(ships[0]);
                            if (part != null && Settings.PartToolTips)
                            {
                                Game.Gui.GameObjectForToolTip = part;
                            }
                        }
                    }
                }
                else
                {
                    using (var parts = Halfling.Pooling.TempList<Ships.Parts.Part>.Alloc())
                    {
                        // In On mode every ship under the rectangle passes its parts into the one
                        // list. In any other mode parts are taken only when the rectangle holds
                        // one ship that is also the single selected ship.
                        if (partsMode == PartInputMode.On)
                        {
                            foreach (var ship in ships)
                            {
                                Sim.PlayerInput.GetPartsInSelectionRect(ship, parts);
                            }
                        }
                        else
                        {
                            if (ships.Count == 1)
                            {
                                var singleShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                                if (singleShip == ships[0])
                                {
                                    Sim.PlayerInput.GetPartsInSelectionRect(singleShip, parts);
                                }
                            }
                        }

                        // Off mode gathers parts but draws no tentative boxes; the gathered list
                        // still feeds the status bars below.
                        if (partsMode != PartInputMode.Off)
                        {
                            foreach (var part in parts)
                            {
                                // While selected items are shown, already-selected parts are
                                // skipped and left to the selected-part boxes.
                                if (!showSelected || !Sim.PlayerInput.SelectedParts.Contains(part))
                                {
                                    Color color;
                                    // Boxes use the player colour on ships the local player can
                                    // command and the neutral colour elsewhere.
                                    if (part.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                                    {
                                        color = Settings.GetCurrentPlayerColor();
                                    }
                                    else
                                    {
                                        color = Settings.GetCurrentNeutralColor();
                                    }
                                    Rect bounds = Rect.CenteredOn(part.WorldCenter, part.Size);
                                    Rules.TentativePartNineSlice.Draw(bounds, part.Ship.Rotation, color);
                                }
                            }
                        }

                        // Outside On mode an empty result falls back to the selected ships' parts
                        // under the rectangle, so a lone part there can still get status bars and
                        // a tooltip.
                        if (partsMode != PartInputMode.On && parts.Count == 0)
                        {
                            foreach (var ship in Sim.PlayerInput.SelectedShips)
                            {
                                Sim.PlayerInput.GetPartsInSelectionRect(ship, parts);
                            }
                        }
                        if (!Input.Inputs.Game.Selection && parts.Count == 1)
                        {
                            DrawStatusBarsFor(parts[0], true);
                            if (Settings.PartToolTips)
                            {
                                Game.Gui.GameObjectForToolTip = parts[0];
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Skips parts whose ship is null or no longer in this sim; ?. with == true treats a null
        /// ship as false. Alpha is scaled by one minus the grid opacity, so boxes fade as the grid
        /// fades in: a grid opacity of 0.25 leaves three quarters of the colour's alpha.
        /// </summary>
        private void DrawSelectedPartBoxes()
        {
            foreach (var part in Sim.PlayerInput.SelectedParts)
            {
                if (part.Ship?.ExistsInSim(Sim) == true)
                {
                    Color color;
                    if (part.Ship.Commands.CanExecuteCommandsFromLocalPlayer)
                    {
                        color = Settings.GetCurrentPlayerColor();
                    }
                    else
                    {
                        color = Settings.GetCurrentNeutralColor();
                    }
                    color.A *= 1.0f - ShipGridOpacity;
                    Rect bounds = Rect.CenteredOn(part.WorldCenter, part.Size);
                    Rules.SelectedPartNineSlice.Draw(bounds, part.Ship.Rotation, color);
                }
            }
        }
        /// <summary>
        /// Draws only under the ShowSelectedPartStatusBars setting, with the same ship-presence
        /// check as the boxes.
        /// </summary>
        private void DrawSelectedPartStatusBars()
        {
            if (!Settings.ShowSelectedPartStatusBars)
            {
                return;
            }

            foreach (var selectedPart in Sim.PlayerInput.SelectedParts)
            {
                if (selectedPart.Ship?.ExistsInSim(Sim) == true)
                {
                    DrawStatusBarsFor(selectedPart, true);
                }
            }
        }
        /// <summary>
        /// Draws the tentative attack ring around a ship that the cursor context targets, when
        /// player control is on and no parts are selected.
        /// </summary>
        private void DrawContextCircle()
        {
            if (!Sim.PlayerInput.IsPlayerControlEnabled || Sim.PlayerInput.SelectedParts.Count > 0)
            {
                return;
            }

            var command = Sim.PlayerInput.GetCommandContext();
            if (command is Ships.Commands.CommandContext.ShipContext shipTarget)
            {
                var target = shipTarget.Target;
                // A ship with a special context (an FTL gate) draws its own circle.
                if (target.SpecialCommandContext?.DrawContextCircle(target) == true)
                {
                    return;
                }
                // Only for targets that default to attack and are within the local player's sight.
                if (shipTarget.Target.DefaultToAttack && target.IsWithinSightOfLocalPlayer)
                {
                    // The ring rule is shared state. Its radius is set to the target's bounding
                    // radius plus 1, and its thickness is scaled by the camera scale for this draw
                    // only, then put back. Without the restore the multiply would compound each
                    // frame: a thickness of 2 at scale 3 would become 6, then 18. The inner radius
                    // stays as set.
                    float oldThickness = Rules.TentativeAttackCommandCircle.Thickness;
                    Rules.TentativeAttackCommandCircle.InnerRadius = target.Parts.BoundingRadius + 1.0f;
                    Rules.TentativeAttackCommandCircle.Thickness *= Sim.Camera.UniformScale;
                    Rules.TentativeAttackCommandCircle.Draw(App.Graphics, target.WorldCenter, Settings.GetCurrentEnemyColor());
                    Rules.TentativeAttackCommandCircle.Thickness = oldThickness;
                }
            }
        }
        /// <summary>
        /// Selected parts take precedence. When any are selected, only their overlays and their own
        /// shields' arcs draw; otherwise each selected ship's overlays and all its shield arcs
        /// draw. The pooled list is cleared after each part or ship so one item's overlays don't
        /// carry into the next.
        /// </summary>
        private void DrawPartComponentUnderlays(float camScale)
        {
            using (var overlays = Halfling.Pooling.TempList<Ships.Parts.Overlays.PartOverlay>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (var part in Sim.PlayerInput.SelectedParts)
                    {
                        Ships.Parts.Overlays.PartOverlay.GetAllOnPart(part, overlays);
                        for (int i = 0; i < overlays.Count; i++)
                        {
                            overlays[i].DrawUnderlay(camScale);
                        }
                        overlays.Clear();
                        DrawShieldCoverage(part.Ship, part);
                    }
                }
                else
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                    {
                        Ships.Parts.Overlays.PartOverlay.GetAllOnShip(ship, overlays);
                        for (int i = 0; i < overlays.Count; i++)
                        {
                            overlays[i].DrawUnderlay(camScale);
                        }
                        overlays.Clear();
                        DrawShieldCoverage(ship, null);
                    }
                }
            }
        }
        /// <summary>
        /// The coverage arcs of the ship's arc shields, in the ship's transform: those on
        /// <paramref name="part"/> alone when one is given.
        /// </summary>
        private static void DrawShieldCoverage(Ships.Ship ship, Ships.Parts.Part part)
        {
            // A null ship, such as from a selected part with no ship, draws nothing.
            if (ship == null)
            {
                return;
            }
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                foreach (var shield in Ships.Parts.Defenses.ArcShield.GetAllOnShip(ship))
                {
                    // With no part given, every arc shield on the ship draws.
                    if (part == null || shield.Part == part)
                    {
                        shield.DrawCoverageArc(Color.White);
                    }
                }
            }
        }
        /// <summary>
        /// Overlay pass: draws input-driven overlays and the prohibited zones once blueprints are
        /// fully shown. It then steps the blueprint and redprint opacities and draws them, followed
        /// by custom overlays, mouseover overlays and the selection state's overlay.
        /// </summary>
        private void OnDrawOverlays(object sender, Halfling.Scene2D.DrawEventArgs e)
        {
            // A sim outside a game (a menu backdrop) has no GUI and draws no helpers.
            if (Game == null || !Game.Gui.RootWidget.SelfActive)
            {
                return;
            }

            _beforeDrawOverlaysTasks.Value++;

            Sim.PlayerInput.GetPlayerInputState(out var showSelected, out var appendMode, out var widgetMode, out var focusMode, out var partsMode);

            // The miniview draws part component and target overlays even without player control.
            // Command overlays, part boxes and the selection rectangle belong to the main view
            // only. Without control outside the miniview, only the selected part boxes and bars
            // remain.
            if (Sim.PlayerInput.IsPlayerControlEnabled || Sim.Rendering.IsRenderingMiniview)
            {
                float camScale = e.Camera.Node.WorldUniformScale;

                DrawPartComponentOverlays(camScale);
                DrawPartTargetOverlays(camScale, showSelected, appendMode, focusMode, partsMode);

                if (!Sim.Rendering.IsRenderingMiniview)
                {
                    DrawCommandOverlays(showSelected, appendMode, widgetMode, focusMode);
                    DrawPartSelectionBoxes(showSelected, appendMode, focusMode, partsMode);
                    DrawSelectionRect(focusMode);
                }
            }
            else
            {
                DrawSelectedPartBoxes();
                DrawSelectedPartStatusBars();
            }

            // This is the counterpart of the underlay check: once blueprints are fully shown,
            // zones are stepped and drawn here, before BlueprintOpacity is stepped below.
            if (BlueprintOpacity >= 1.0f)
            {
                if (ShowProhibitedZones)
                {
                    ProhibitedZoneOpacity = Halfling.Mathx.MoveToward(ProhibitedZoneOpacity, 1.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
                }
                else
                {
                    ProhibitedZoneOpacity = Halfling.Mathx.MoveToward(ProhibitedZoneOpacity, 0.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
                }

                if (ProhibitedZoneOpacity > 0.0f)
                {
                    var focusedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                    focusedShip?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
                }
            }

            #region Update Opacities Of Blueprints And Redprints
            // Blueprint and redprint opacities are stepped after the checks above have read
            // BlueprintOpacity, and both share BlueprintTransitionDuration as their fade time.
            if (ShowBlueprints)
            {
                BlueprintOpacity = Halfling.Mathx.MoveToward(BlueprintOpacity, 1.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
            }
            else
            {
                BlueprintOpacity = Halfling.Mathx.MoveToward(BlueprintOpacity, 0.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
            }
            if (ShowRedprints)
            {
                RedprintOpacity = Halfling.Mathx.MoveToward(RedprintOpacity, 1.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
            }
            else
            {
                RedprintOpacity = Halfling.Mathx.MoveToward(RedprintOpacity, 0.0f, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
            }
            #endregion

            #region Draw Blueprints and Redprints
            Ships.Ship focusedSingleShip = null;
            // Blueprints draw only for the single selected ship, while redprints draw for every
            // selected commandable ship.
            if (BlueprintOpacity > 0.0f)
            {
                focusedSingleShip = Sim.PlayerInput.GetSingleSelectedShip(true);
                focusedSingleShip?.BlueprintRenderer.DrawBlueprints(BlueprintOpacity);
            }
            if (RedprintOpacity > 0.0f)
            {
                foreach (var ship in Sim.PlayerInput.SelectedCommandableShips)
                {
                    ship.RedprintRenderer.DrawRedprints(RedprintOpacity);
                }
            }
            #endregion

            if (!Sim.Rendering.IsRenderingMiniview)
            {
                DrawingCustomOverlays?.Invoke(this, EventArgs.Empty);
            }

            // Mouseover overlays are skipped while Game.Gui.Reacted is set.
            if (!Game.Gui.Reacted)
            {
                DrawShipMouseoverOverlays();
            }

            // Bumped before the selection state's overlay, which is drawn last and only outside
            // the miniview.
            _afterDrawOverlaysTasks.Value++;

            if (!Sim.Rendering.IsRenderingMiniview)
            {
                Game.Gui.GetSelectionState(false)?.DrawOverlay();
            }
        }
        /// <summary>
        /// The overlay twin of DrawPartComponentUnderlays, with the same part-over-ship precedence
        /// but without shield arcs.
        /// </summary>
        private void DrawPartComponentOverlays(float camScale)
        {
            using (var overlays = Halfling.Pooling.TempList<Ships.Parts.Overlays.PartOverlay>.Alloc())
            {
                if (Sim.PlayerInput.SelectedParts.Count > 0)
                {
                    foreach (var part in Sim.PlayerInput.SelectedParts)
                    {
                        Ships.Parts.Overlays.PartOverlay.GetAllOnPart(part, overlays);
                        for (int i = 0; i < overlays.Count; i++)
                        {
                            overlays[i].DrawOverlay(camScale);
                        }
                        overlays.Clear();
                    }
                }
                else
                {
                    foreach (var ship in Sim.PlayerInput.SelectedShips)
                    {
                        Ships.Parts.Overlays.PartOverlay.GetAllOnShip(ship, overlays);
                        for (int i = 0; i < overlays.Count; i++)
                        {
                            overlays[i].DrawOverlay(camScale);
                        }
                        overlays.Clear();
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors DrawCommandUnderlays condition for condition, calling the overlay draws instead.
        /// </summary>
        private void DrawCommandOverlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
        {
            float camScale = Sim.Camera.UniformScale;
            float pixelToWorldScale = Sim.PixelToWorldScale;

            // A pooled part set is pushed as a data-stack frame around both blocks, so command
            // draws reached from here can share it. Both are released when the using blocks end.
            using (var alreadyDrawnVitalParts = Halfling.Pooling.TempHashSet<Ships.Parts.Part>.Alloc())
            using (Halfling.DataStack.PushStackFrame(alreadyDrawnVitalParts))
            {
                if (!focusMode && !Settings.ShowAllCommands &&
                    (Sim.PlayerInput.SelectedShips.Count != 1 || !Sim.PlayerInput.HasPartsInSelectionRect(Sim.PlayerInput.SelectedShips[0])))
                {
                    using (var ships = Halfling.Pooling.TempList<Ships.Ship>.Alloc())
                    {
                        Sim.PlayerInput.GetCommandableShipsInSelectionRect(ships);

                        foreach (var ship in ships)
                        {
                            if (!showSelected || !Sim.PlayerInput.SelectedShips.Contains(ship))
                            {
                                ship.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, false);
                            }
                        }
                    }
                }

                if (Settings.ShowAllCommands ||
                    (showSelected && Sim.PlayerInput.SelectedShips.Count > 0 && Sim.PlayerInput.SelectedParts.Count == 0))
                {
                    var ships = Settings.ShowAllCommands ? Sim.Ships.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer) : Sim.PlayerInput.SelectedCommandExecutableShips;
                    foreach (var ship in ships)
                    {
                        if (Sim.PlayerInput.PendingCommands.TryGetValue(ship, out var command) && command.IsValid())
                        {
                            if (appendMode)
                            {
                                ship.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, widgetMode && ship.IsSelected);
                                // Passes Sim.Camera.UniformScale directly, which is the same value
                                // as camScale.
                                command.DrawOverlay(ship.Commands.NextDisplayedCommandOrigin, Sim.WorldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, false, true);
                            }
                            else
                            {
                                command.DrawOverlay(ship.WorldCenter, Sim.WorldMouseLoc, Sim.Camera.UniformScale, pixelToWorldScale, widgetMode, true);
                            }
                        }
                        else
                        {
                            ship.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, camScale, pixelToWorldScale, widgetMode && ship.IsSelected);
                        }
                    }
                }
            }
        }
    }
}
