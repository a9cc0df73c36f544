/*
 * Places a group of parts and doors on the selected ship as one unit. Working copies of the parts
 * and doors are shifted each frame to follow the mouse in ship-local cells, and the whole group
 * can be rotated or flipped around its own bounding rect. Two preview ships, one mirrored when
 * mirror mode is on, hold blueprint copies for drawing. The result of trying to add the group is
 * kept in a pooled ShipUpdateInfo and rebuilt only when its inputs change. In erase cursor mode,
 * drawing and input are passed to an inner RemovePartState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Localization;

namespace Garvetix.Game.SelectionStates
{
    internal class AddMultiPartsState : BaseBuildState
    {
        /// <summary>
        /// Handles drawing and input while the erase cursor mode is active.
        /// </summary>
        private readonly RemovePartState _removePartState;
        private readonly ShipRules _shipRules;
        /// <summary>
        /// Every location in these lists is in the target ship's local cells. AddOffset, Rotate,
        /// FlipX and FlipY move the entries, and the entries are what gets added to the ship.
        /// </summary>
        private readonly List<PartInfo> _parts = new List<PartInfo>();
        private readonly List<DoorInfo> _doors = new List<DoorInfo>();
        /// <summary>
        /// The preview ship holds blueprints at the positions the group had at the last
        /// RefreshRenderShips. It is not rebuilt when the group only moves.
        /// </summary>
        private Ship _renderShip;
        /// <summary>
        /// Sum of all offsets applied since the last refresh, so drawing the preview at this offset
        /// puts it where the parts are now. For example, moves of (3,1) then (2,0) after a refresh
        /// give (5,1).
        /// </summary>
        private IntVector2D _renderShipOffset;
        /// <summary>
        /// Non-null only when mirror mode was on at the last refresh. DrawOverlay compares this
        /// against the setting to notice a toggle.
        /// </summary>
        private Ship _mirroredRenderShip;
        private readonly ImageButton _rotateLeftBtn;
        private readonly ImageButton _rotateRightBtn;
        private readonly ImageButton _flipXBtn;
        private readonly ImageButton _flipYBtn;
        /// <summary>
        /// Cached add attempt, together with its invalid reasons, the mirror decision it was made
        /// with, and whether it succeeded.
        /// </summary>
        private ShipUpdateInfo _cachedSui;
        private InvalidReasons _cachedReasons;
        private bool _cachedMirrorMode;
        private bool _cachedSuiValid;

        public AddMultiPartsState(GameRoot game, IBuildModeProvider buildModeProvider, ShipRules shipRules, IEnumerable<PartInfo> parts, IEnumerable<DoorInfo> doors)
            : base(game, buildModeProvider)
        {
            if (shipRules == null) throw new ArgumentNullException(nameof(shipRules));
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            if (doors == null) throw new ArgumentNullException(nameof(doors));

            // Shares the game and build mode provider so erasing works from within this state.
            _removePartState = new RemovePartState(game, buildModeProvider);
            _shipRules = shipRules;
            _parts.AddRange(parts);
            _doors.AddRange(doors);

            // The four context buttons turn or flip the whole group. Each has a hotkey and a
            // localized tooltip.
            _rotateLeftBtn = new ImageButton(Rules.RotateLeftSprite, WidgetRules.Instance.HudImageButton);
            _rotateLeftBtn.Size = new IntVector2D(50, 50);
            _rotateLeftBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateLeftTip");
            _rotateLeftBtn.Hotkey = Inputs.Design.RotateLeft;
            _rotateLeftBtn.Clicked += (a, b) => Rotate(-1);

            _rotateRightBtn = new ImageButton(Rules.RotateRightSprite, WidgetRules.Instance.HudImageButton);
            _rotateRightBtn.Size = new IntVector2D(50, 50);
            _rotateRightBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/RotateRightTip");
            _rotateRightBtn.Hotkey = Inputs.Design.RotateRight;
            _rotateRightBtn.Clicked += (a, b) => Rotate(1);

            _flipXBtn = new ImageButton(Rules.FlipHorizontalSprite, WidgetRules.Instance.HudImageButton);
            _flipXBtn.Size = new IntVector2D(50, 50);
            _flipXBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipXTip");
            _flipXBtn.Hotkey = Inputs.Design.FlipX;
            _flipXBtn.Clicked += (a, b) => FlipX();

            _flipYBtn = new ImageButton(Rules.FlipVerticalSprite, WidgetRules.Instance.HudImageButton);
            _flipYBtn.Size = new IntVector2D(50, 50);
            _flipYBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/FlipYTip");
            _flipYBtn.Hotkey = Inputs.Design.FlipY;
            _flipYBtn.Clicked += (a, b) => FlipY();
        }

        /// <summary>
        /// Builds the preview ships that DrawOverlay draws from.
        /// </summary>
        public override void OnSelected() => RefreshRenderShips();

        /// <summary>
        /// Releases the cached update info and disposes both preview ships. Selecting the state
        /// again rebuilds them.
        /// </summary>
        public override void OnDeselected()
        {
            ClearCachedSui();
            _renderShip?.Dispose();
            _renderShip = null;
            _mirroredRenderShip?.Dispose();
            _mirroredRenderShip = null;
        }

        public override void GetContextButtons(List<Widget> btns)
        {
            base.GetContextButtons(btns);
            btns.Add(_rotateLeftBtn);
            btns.Add(_rotateRightBtn);
            btns.Add(_flipXBtn);
            btns.Add(_flipYBtn);
        }

        public override void DrawUnderlay()
        {
            // The underlay is drawn only for erasing. Placement draws everything in the overlay.
            if (Inputs.Design.EraseCursorMode)
                _removePartState.DrawUnderlay();
        }

        public override void DrawOverlay()
        {
            if (Inputs.Design.EraseCursorMode)
            {
                _removePartState.DrawOverlay();
                return;
            }

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            // Only a single selected ship whose rules match the ones this state was built for gets
            // a preview.
            if (ship == null || ship.Rules != _shipRules) return;

            // Mirror mode was toggled since the last refresh, so the mirrored preview ship must be
            // created or dropped.
            if (Settings.BuildMirrorMode != (_mirroredRenderShip != null))
                RefreshRenderShips();

            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                IntRect bounds = GetBounds();
                Vector2D mouseLocLocal = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
                // Shift from the group's current origin to the cell GetPartLoc gives for the mouse
                // and the group size. For example, bounds at (2,3) and a result of (6,4) give
                // (4,1). AddOffset moves the parts by that amount, and bounds is moved to match.
                IntVector2D offset = GetPartLoc(mouseLocLocal, bounds.Size) - bounds.Location;
                AddOffset(offset);
                bounds.Location += offset;

                bool mirror = ShouldMirror(ship);
                foreach (var partInfo in _parts)
                {
                    // Prohibited zones are drawn for each part, and for its mirror when mirroring,
                    // whether or not the placement is valid.
                    DrawProhibitedZones(partInfo.Rules, partInfo.Location, partInfo.Rotation);
                    if (mirror)
                    {
                        // Mirrored across the ship's blueprint bounding rect, unlike the preview
                        // ship, which is mirrored across the group's own bounds.
                        PartInfo mirroredPart = partInfo.MirrorX(ship.BlueprintParts.BoundingRect);
                        DrawProhibitedZones(mirroredPart.Rules, mirroredPart.Location, mirroredPart.Rotation);
                    }
                }

                // check after "adding" offset
                if (TryGetShipUpdateInfo(ship, out ShipUpdateInfo sui, out InvalidReasons reasons))
                {
                    _renderShip.BlueprintRenderer.DrawBlueprintsAt(_renderShipOffset);
                    if (mirror)
                    {
                        IntRect mirroredBounds = GetMirroredBounds(ship.BlueprintParts.BoundingRect);
                        // The mirrored preview was built around the group bounds. Adding the gap
                        // between the ship-mirrored bounds and the group bounds moves it to where
                        // the mirrored parts will actually go.
                        _mirroredRenderShip.BlueprintRenderer.DrawBlueprintsAt(_renderShipOffset + (mirroredBounds.Location - bounds.Location));
                    }

                    foreach (var doorInfo in sui.BlueprintDoorsToAdd)
                    {
                        var d = doorInfo;
                        // Subtracting the offset turns the door location back into preview ship
                        // cells. Doors the preview already has are skipped, so only doors the
                        // update adds are drawn.
                        if (_renderShip.BlueprintDoors.HasDoorAt(d.Location - _renderShipOffset)) continue;
                        d.Rules.DrawBlueprint(d.Location.Center, Direction.Zero, d.Location.Orientation, Color.White);
                    }

                    DrawCostTextUnderCursor(GetCost(sui));
                }
                else
                {
                    // On failure, prohibited markers are left visible so the player sees what
                    // blocks placement.
                    _renderShip.BlueprintRenderer.DrawBlueprintsAt(_renderShipOffset, hideProhibited: false);
                    if (mirror)
                    {
                        IntRect mirroredBounds = GetMirroredBounds(ship.BlueprintParts.BoundingRect);
                        _mirroredRenderShip.BlueprintRenderer.DrawBlueprintsAt(_renderShipOffset + (mirroredBounds.Location - bounds.Location), hideProhibited: false);
                    }

                    if (TryGetInvalidReasonText(reasons, out string invalidReasonText))
                        DrawTextUnderCursor(invalidReasonText);
                    else
                    {
                        // With no reason text, the cost shown is the money value of the preview
                        // ships, counting the mirrored one when mirroring.
                        int totalCost = _renderShip.BlueprintParts.TotalMoneyValue + _renderShip.BlueprintDoors.TotalMoneyValue;
                        if (mirror) totalCost += _mirroredRenderShip.BlueprintParts.TotalMoneyValue + _mirroredRenderShip.BlueprintDoors.TotalMoneyValue;
                        DrawCostTextUnderCursor(totalCost);
                    }
                }
            }
        }

        public override void Input()
        {
            if (Inputs.Design.EraseCursorMode)
            {
                _removePartState.Input();
                return;
            }
            // Called on every non-erase input frame so that any state left by the erase tool is
            // cleared.
            _removePartState.OnDeselected();

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null || ship.Rules != _shipRules) return;

            if (ExecuteInteraction.Invoke())
            {
                IntRect bounds = GetBounds();
                var mouseLocLocal = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
                // Re-aligns the group with the cursor the same way DrawOverlay does. This is
                // needed because input may run before the overlay has moved the parts.
                AddOffset(GetPartLoc(mouseLocLocal, bounds.Size) - bounds.Location);

                // clearCached forces a fresh attempt, so the update that gets applied reflects the
                // ship as it is now.
                if (TryGetShipUpdateInfo(ship, out ShipUpdateInfo sui, out InvalidReasons reasons, clearCached: true))
                    TryApplyUpdate(sui, Sim.WorldMouseLoc);
                else
                {
                    PlayErrorSound();

                    bool mirror = ShouldMirror(ship);
                    // On failure, every part and mirrored part is checked, and the existing ship
                    // parts that block it are flashed.
                    using (TempList<PartInfo> tempParts = TempList<PartInfo>.Alloc())
                    {
                        tempParts.AddRange(_parts);
                        if (mirror)
                        {
                            foreach (var partInfo in _parts)
                                tempParts.Add(partInfo.MirrorX(ship.BlueprintParts.BoundingRect));
                        }

                        foreach (var partInfo in tempParts)
                        {
                            IntVector2D loc = partInfo.Location;
                            int rotation = partInfo.Rotation;
                            IntRect rect = partInfo.Rules.GetRect(loc, rotation);

                            // Existing parts whose prohibited zones cover a physical cell of the
                            // new part.
                            foreach (IntVector2D loc2 in partInfo.Rules.GetPhysicalRect(loc, rotation))
                            {
                                foreach (var collidingPart in ship.BlueprintParts.GetPartsCausingProhibition(loc2))
                                    FlashProhibitingPart(collidingPart);
                            }

                            // Existing parts that physically occupy a cell the new part prohibits.
                            // These are flashed with partCausingProhibition false.
                            foreach (IntVector2D loc3 in partInfo.Rules.GetProhibitedCells(loc, rotation))
                            {
                                BlueprintPart bpp = ship.BlueprintParts[loc3, PartRectType.Physical];
                                if (bpp != null)
                                    FlashProhibitingPart(bpp, partCausingProhibition: false);
                            }

                            var partPhysicalRect = partInfo.Rules.GetPhysicalRect(loc, rotation);
                            foreach (IntVector2D loc2 in rect)
                            {
                                BlueprintPart part = ship.BlueprintParts[loc2, PartRectType.Normal];
                                if (part != null)
                                {
                                    // When overwrite is allowed, a part whose physical rect
                                    // intersects the new one would be replaced, so it is not
                                    // flashed.
                                    if (Settings.BuildAllowOverwrite && part.PhysicalRect.IntersectsWith(partPhysicalRect))
                                        continue;

                                    // The flag is true when only the normal rects overlap and the
                                    // physical rects do not.
                                    FlashProhibitingPart(part, partCausingProhibition: !part.PhysicalRect.IntersectsWith(partPhysicalRect));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Union of all part rects at their current rotations. With no parts, value stays null and
        /// reading Value throws InvalidOperationException.
        /// </summary>
        private IntRect GetBounds()
        {
            IntRect? value = null;
            foreach (var partInfo in _parts)
            {
                var rect = partInfo.Rules.GetRect(partInfo.Location, partInfo.Rotation);
                if (!value.HasValue) value = rect;
                else value = IntRect.BoundRects(value.Value, rect);
            }
            return value.Value;
        }

        /// <summary>
        /// Same union, but over the parts mirrored across shipBounds. It has the same behavior with
        /// no parts.
        /// </summary>
        private IntRect GetMirroredBounds(IntRect? shipBounds)
        {
            IntRect? value = null;
            foreach (var partInfo in _parts)
            {
                PartInfo mirroredPart = partInfo.MirrorX(shipBounds);
                var rect = mirroredPart.Rules.GetRect(mirroredPart.Location, mirroredPart.Rotation);
                if (!value.HasValue) value = rect;
                else value = IntRect.BoundRects(value.Value, rect);
            }
            return value.Value;
        }

        private bool ShouldMirror(Ship ship)
        {
            if (!Settings.BuildMirrorMode)
                return false;

            // Mirroring is skipped when the mirrored group would overlap the original, so the
            // group is placed only once.
            return !GetBounds().IntersectsWith(GetMirroredBounds(ship.BlueprintParts.BoundingRect));
        }

        private void AddOffset(IntVector2D offset)
        {
            // DrawOverlay calls this every frame. Returning early on zero keeps the cached update
            // info from being discarded while the mouse is still.
            if (offset == IntVector2D.Zero) return;

            for (int p = 0; p < _parts.Count; p++)
            {
                var part = _parts[p];
                part.Location += offset;
                _parts[p] = part;
            }

            for (int p = 0; p < _doors.Count; p++)
            {
                var door = _doors[p];
                door.Location += offset;
                _doors[p] = door;
            }

            // The preview ship is not rebuilt on a move. Only its drawing offset grows.
            _renderShipOffset += offset;
            ClearCachedSui();
        }

        private void RefreshRenderShips()
        {
            _renderShip?.Dispose();

            // Rebuilt from the current locations, so the accumulated offset starts again from
            // zero.
            _renderShip = new Ship(_shipRules, "render_ship");
            foreach (PartInfo part in _parts)
                _renderShip.BlueprintParts.CreateBlueprintPart(part.Rules, part.Location, part.Rotation);
            foreach (DoorInfo door in _doors)
                _renderShip.BlueprintDoors.CreateBlueprintDoor(door.Rules, door.Location, isBlueprint: true);
            _renderShip.ForceBlueprintValidity();

            _renderShipOffset = IntVector2D.Zero;

            if (Settings.BuildMirrorMode)
            {
                IntRect bounds = GetBounds();

                _mirroredRenderShip?.Dispose();
                _mirroredRenderShip = new Ship(_shipRules, "mirrored_render_ship");
                // The mirrored preview is mirrored across the group's bounds. DrawOverlay later
                // shifts it to the ship-mirrored position.
                foreach (PartInfo part in _parts.Select(pi => pi.MirrorX(bounds)))
                    _mirroredRenderShip.BlueprintParts.CreateBlueprintPart(part.Rules, part.Location, part.Rotation);
                foreach (DoorInfo door in _doors.Select(di => di.MirrorX(bounds)))
                    _mirroredRenderShip.BlueprintDoors.CreateBlueprintDoor(door.Rules, door.Location, isBlueprint: true);
                _mirroredRenderShip.ForceBlueprintValidity();
            }
            else
            {
                _mirroredRenderShip?.Dispose();
                _mirroredRenderShip = null;
            }
        }

        private void Rotate(int rotations)
        {
            // Every part and door turns around the integer centre of the group bounds.
            IntVector2D center = GetBounds().IntCenter;
            for (int p = 0; p < _parts.Count; p++)
            {
                PartInfo part = _parts[p];
                IntRect rect = part.Rect;
                // The size is reduced by one in each axis before the rect is rotated. The rotated
                // rect's Location becomes the part's new location.
                rect.Size -= IntVector2D.One;
                if (part.Rules.IsRotateable)
                    part.Rotation = Mathx.Wrap(part.Rotation + rotations, 0, 3);
                rect = rect.Rotate90Around(center, rotations);
                part.Location = rect.Location;
                _parts[p] = part;
            }

            for (int p = 0; p < _doors.Count; p++)
            {
                DoorInfo door = _doors[p];
                door.Location = door.Location.RotateAround(center, rotations);
                _doors[p] = door;
            }

            // Part shapes and rotations changed, so the preview ships must be rebuilt, which also
            // resets the offset, and the cached attempt is dropped.
            RefreshRenderShips();
            ClearCachedSui();
        }

        private void FlipX()
        {
            // Flipping across the group's own bounds keeps the group in place.
            IntRect bounds = GetBounds();

            for (int p = 0; p < _parts.Count; p++)
                _parts[p] = _parts[p].MirrorX(bounds);

            for (int p = 0; p < _doors.Count; p++)
                _doors[p] = _doors[p].MirrorX(bounds);

            RefreshRenderShips();
            ClearCachedSui();
        }

        private void FlipY()
        {
            // Vertical counterpart of FlipX, using MirrorY across the same group bounds.
            IntRect bounds = GetBounds();

            for (int p = 0; p < _parts.Count; p++)
                _parts[p] = _parts[p].MirrorY(bounds);

            for (int p = 0; p < _doors.Count; p++)
                _doors[p] = _doors[p].MirrorY(bounds);

            RefreshRenderShips();
            ClearCachedSui();
        }

        private bool TryGetShipUpdateInfo(Ship ship, out ShipUpdateInfo sui, out InvalidReasons reasons, bool clearCached = false)
        {
            bool mirror = ShouldMirror(ship);
            // A new attempt is made when there is no cache, the ship or mirror decision changed,
            // the NoAutoDoors key changed state, or the caller asks for one. Moves and transforms
            // clear the cache through ClearCachedSui.
            if (_cachedSui == null || _cachedSui.Ship != ship || _cachedMirrorMode != mirror
                || Inputs.Design.NoAutoDoors.WasPressed || Inputs.Design.NoAutoDoors.WasReleased || clearCached)
            {
                ClearCachedSui();
                // Taken from a pool. ClearCachedSui gives it back.
                _cachedSui = ShipUpdateInfo.Alloc(ship);
                _cachedMirrorMode = mirror;

                using (TempList<PartInfo> tempParts = TempList<PartInfo>.Alloc())
                using (TempList<DoorInfo> tempDoors = TempList<DoorInfo>.Alloc())
                {
                    tempParts.AddRange(_parts);
                    if (mirror)
                    {
                        foreach (var partInfo in _parts)
                            tempParts.Add(partInfo.MirrorX(ship.BlueprintParts.BoundingRect));
                    }

                    tempDoors.AddRange(_doors);
                    if (mirror)
                    {
                        foreach (var doorInfo in _doors)
                            tempDoors.Add(doorInfo.MirrorX(ship.BlueprintParts.BoundingRect));
                    }

                    // Missing parents are added only outside blueprint editing. Holding
                    // NoAutoDoors inverts the BuildAutoDoors setting for this attempt. The result
                    // and reasons are kept for later calls.
                    _cachedSuiValid = _cachedSui.TryAddBlueprintParts(tempParts, addMissingParents: !IsEditingBlueprints,
                        allowOverlaps: Settings.BuildAllowOverwrite, addRequiredDoors: Settings.BuildAutoDoors != (bool)Inputs.Design.NoAutoDoors,
                        hireCrewMembers: Settings.AutoHireCrew, reasons: out _cachedReasons, blueprintDoors: tempDoors);
                }
            }

            sui = _cachedSui;
            reasons = _cachedReasons;
            return _cachedSuiValid;
        }

        private void ClearCachedSui()
        {
            // The field is cleared after release so the same object is never released twice.
            _cachedSui?.Release();
            _cachedSui = null;
        }
    }
}
