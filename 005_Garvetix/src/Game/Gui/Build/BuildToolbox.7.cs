/*
 * Holds build-toolbox helpers for the ship being edited. One wraps a widget in a box that fades
 * with it, and one frames the camera on the ship. A third copies a saved ship file into the
 * current ship, and two test colors. The load path chains two awaited dialogs: a file pick, then a
 * rules check, then an options dialog. The blueprint copy is then recorded in build history and
 * sent as a multiplayer input. Extra inputs follow for roles, paint, resource limits, flight
 * settings and text info, each only if the user chose it.
 */
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Gui.Paint;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Dialogs;
using System;
using System.Collections.Generic;

namespace Garvetix.Game.Gui.Build
{
    partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
    {
        /// <summary>
        /// Returns an outer SimpleBox that grows to fit, draws no nine-slice and blocks no input;
        /// the caller adds it to a parent. Inside it, a LayoutBox is anchored top right, moved 150
        /// units left and centers the widget by column.
        /// </summary>
        internal static Widget WrapInFadingBox(Widget widget)
        {
            SimpleBox simpleBox = new SimpleBox();
            simpleBox.NineSlice.Flags = NineSliceFlags.None;
            simpleBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
            simpleBox.AutoSize.AutoWidthMode = AutoSizeMode.Grow;
            simpleBox.InputBlockMode = InputBlockMode.None;
            // The outer box's active state follows the given widget, with relative fading, so the
            // box shows and hides with its content.
            simpleBox.ComponentToggles[simpleBox] = new SelfActiveStateToggle(widget, fadeRelative: true);
            LayoutBox layoutBox = new LayoutBox();
            layoutBox.NineSlice.Flags = NineSliceFlags.None;
            layoutBox.AnchorRect = AnchorPresets.TopRight;
            layoutBox.Left = -150f;
            layoutBox.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
            layoutBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn;
            simpleBox.AddChild(layoutBox);
            layoutBox.AddChild(widget);
            return simpleBox;
        }

        /// <summary>
        /// Does nothing without a ship. The fit size is the blueprint diameter: a bounding radius
        /// of 40 asks the camera to fit an 80 by 80 area.
        /// </summary>
        private void FocusCameraOnShip(IGuiRoot root)
        {
            if (_ship != null)
            {
                float width = _ship.BlueprintParts.GetWorldBoundingRadius() * 2f;
                bool flag = Sim.Camera.ViewController.ZoomInToFit(new(width, width));
                Vector2 cameraLocation = Sim.Camera.WorldLocation;
                // The camera recenters only when ZoomInToFit returns true or the camera lies
                // outside the ship's bounding circle, so a view already over the ship keeps its
                // pan.
                if (flag || !_ship.WorldBoundingCircle.Contains(ref cameraLocation))
                {
                    Sim.Camera.ViewController.FocusOn(_ship);
                }
                Sim.Camera.ViewController.SetFrameOfReference(new UnbreakableFrameOfReference(_ship));
                // With BuildAutoRotate on, the camera rotates with the ship and aims at the flight
                // direction plus ninety degrees; otherwise the rotation frame is cleared.
                Sim.Camera.ViewController.SetFrameOfRotation(Settings.BuildAutoRotate ? new UnbreakableFrameOfRotation(_ship) : null, overrideExisting: true, Settings.BuildAutoRotate);
                if (Settings.BuildAutoRotate)
                {
                    Sim.Camera.ViewController.FRTargetRotation = _ship.FlightDirection + Angle.Ninety;
                }
            }
        }

        /// <summary>
        /// This is an async void event handler. The check that _ship still belongs to this Sim is
        /// repeated after each await, because the edited ship can change while a dialog is open.
        /// </summary>
        async void LoadBlueprintsButtonClicked(object sender, EventArgs e)
        {
            string fileName = await ShipLibraryDialog.Show(ShipDialogMode.Load);
            if (fileName != null && _ship?.Sim == Sim)
            {
                using Ship ship = Ship.TryLoad(fileName, allowOldVersions: true);
                // The loaded ship is only a source and is disposed when this block ends; a file
                // that fails to load is silently ignored.
                if (ship != null)
                {
                    // Ships under different rules are refused with a message, and nothing is
                    // copied.
                    if (ship.Rules != _ship.Rules)
                    {
                        OneButtonDialog.Show(Strings.GetText("Misc/ShipClassIncompatible"));
                    }
                    else
                    {
                        var text = Strings.KeyStringFmt("BuildBox/LoadBlueprintsOptionsReplaceFmt", ship.Metadata.XmlShipName);
                        LoadBlueprintsOptionsDialog loadBlueprintsOptions = new LoadBlueprintsOptionsDialog(text, allowReplaceOption: true);
                        await App.Director.PushState(loadBlueprintsOptions);
                        if (!loadBlueprintsOptions.WasCanceled && _ship?.Sim == Sim)
                        {
                            if (loadBlueprintsOptions.LoadRoles)
                            {
                                CrewToolbox.LoadRolesFromShip(ship, _ship, loadBlueprintsOptions.ReplaceExistingRoles);
                            }
                            // Per-part metadata is keyed by each source part's save data and
                            // accepts every part; it carries crew and resources only if those
                            // options were chosen.
                            Dictionary<PartSaveData, PartMetadata> metadata = new Dictionary<PartSaveData, PartMetadata>();
                            foreach (BlueprintPart item in ship.BlueprintParts)
                            {
                                PartMetadata partMetadata = new PartMetadata(ship, item, _ => true, loadBlueprintsOptions.LoadCrew, loadBlueprintsOptions.LoadResources);
                                metadata.Add(new PartSaveData(item), partMetadata);
                            }
                            // The update is registered in build history without a diff, sent as a
                            // build input, and disposed after both.
                            using (ShipUpdateInfo shipUpdateInfo = ShipUpdateInfo.Alloc(_ship))
                            {
                                shipUpdateInfo.CopyBlueprintsFromShip(ship);
                                _ship.BuildHistory.RegisterUpdate(shipUpdateInfo, createDiff: false);
                                Game.NetManager.EnqueueInput(new MPUpdateShipInput(shipUpdateInfo, UpdateShipFlags.Build, metadata));
                            }
                            _ship.Metadata.HasUnsavedChanges = true;
                            App.Audio.Play(Rules.BlueprintAddSound, AudioGroups.Interface);
                            // Switches the toolbox to the blueprints view so the copied parts are
                            // visible.
                            _blueprintsToggle.IsSelected = true;
                            if (loadBlueprintsOptions.LoadPaint)
                            {
                                PaintToolbox.LoadPaintFromShip(ship, _ship);
                            }
                            if (loadBlueprintsOptions.LoadResources)
                            {
                                foreach (var rule in GameApp.Rules.Resources)
                                {
                                    // Only stackable resources get limits, taken from the source
                                    // ship's displayed values.
                                    if (rule.IsStackable)
                                    {
                                        int limit = ship.Metadata.GetResourceLimit(rule.ID, MPValueType.Displayed);
                                        Game.NetManager.EnqueueInput(new ResourceLimitsWindow.MPSetResourceLimitInput(_ship, rule.ID, limit));
                                    }
                                }
                            }
                            if (loadBlueprintsOptions.LoadFlightInfo)
                            {
                                Game.NetManager.EnqueueInput(new MPSetFlightDirectionInput(_ship, ship.Metadata.FlightDirection.Displayed));
                                Game.NetManager.EnqueueInput(new MPSetAttackDefaultsInput(_ship, new(ship.Metadata.DefaultAttackRadius.Displayed, ship.Metadata.DefaultAttackRotation.Displayed, ship.Metadata.DefaultAttackFollowAngle.Displayed)));
                            }
                            if (loadBlueprintsOptions.LoadTextInfo)
                            {
                                Game.NetManager.EnqueueInput(new MPSetShipInfoInput(_ship, ship.Metadata.PlainShipName, ship.Metadata.Author, ship.Metadata.Description));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Alpha must be at least 128, and at least one channel above 127: (200, 20, 20, 255)
        /// passes, while (100, 100, 100, 255) fails.
        /// </summary>
        internal static bool IsOpaqueAndBright(IntColor c) => c.A > 127 && (c.R > 127 || c.G > 127 || c.B > 127);
        internal static bool IsOpaque(IntColor c) => c.A > 127;
    }
}
