/*
 * Lets the player strip parts and doors from the selected ship's blueprint and, outside blueprint
 * editing, put back real parts and doors that no longer have a blueprint entry. DrawOverlayImpl
 * previews each action every frame: it builds a throwaway ShipUpdateInfo, draws highlights and
 * shows the resulting cost under the cursor. InputImpl repeats the same hit tests and, while the
 * tool input is active, hands a real update to TryApplyUpdate. Both methods read _editMode. A
 * press locks onto whichever of the four actions it first triggers, and the lock clears once the
 * tool input is no longer held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes.TileBrush;
using Garvetix.Game.Gui.General.BuildMenu;
using Garvetix.Game.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Build
{
    /// <summary>
    /// Also acts as a tile-brush target, so the brush can ask which tiles it may cover and what
    /// type each tile holds.
    /// </summary>
    class RemovePartState : BaseBuildState, TileBrush.IBrushable
    {
        /// <summary>
        /// The action the current press has committed to. None means no action has fired since the
        /// tool input was last released.
        /// </summary>
        enum EditMode { None, RemovingParts, RemovingDoors, UnRemovingParts, UnRemovingDoors }

        /// <summary>
        /// Set by InputImpl when an action fires and reset to None on any frame the tool input is
        /// not held. Both methods check it before considering each action, so dragging across the
        /// ship keeps doing the same thing.
        /// </summary>
        EditMode _editMode = EditMode.None;

        /// <summary>
        /// Tracks whether a part-removal press is still in progress. This is what lets the release
        /// frame of a drag-mode press still reach the removal branch.
        /// </summary>
        bool _isPressed;
        private IntVector2 _startLoc;
        private IntVector2? _appendStartLoc;
        private BlueprintPart _lastHoverPart;
        public override bool IsBrushCompatible => true;

        
        /// <summary>
        /// Passed to DrawCrewPaths under the removal preview. Each entry pairs a list of part
        /// locations with a capped line.
        /// </summary>
        private readonly List<(List<IntVector2> partLocs, CappedLine line)> _crewPaths = new();
        private readonly StringBuilder _extraCursorText = new();

        public RemovePartState(GameRoot game, IBuildModeProvider buildModeProvider) : base(game, buildModeProvider)
        {
        }

        /// <summary>
        /// Drops the remembered hover part so nothing stale carries over when the tool is next
        /// selected.
        /// </summary>
        public override void OnDeselected()
        {
            _lastHoverPart = null;
        }

        protected override void DrawOverlayImpl()
        {
            // When the GUI has already reacted to the mouse this frame, no preview is drawn.
            if (Game.Gui.Reacted) return;
            
            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null) 
            {
                _lastHoverPart = null;
                return;
            }
            // Shifts drawing into ship-local space, so the door and part rectangles below can be
            // drawn in the ship's own coordinates.
            using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
            {
                // Blueprint doors are only hit-tested when idle or already removing doors. This
                // stops a press that began on parts from switching to doors mid-drag.
                var hoverDoor = _editMode is EditMode.None or EditMode.RemovingDoors
                    ? ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc) : null;
                if (hoverDoor != null)
                {
                    // This update exists only for the preview and is disposed at the end of the
                    // scope without being applied. It collects the removals so
                    // DrawCostTextUnderCursor can price them.
                    using var _ = ShipUpdateInfo.Alloc(ship);
                    var rect = Rect.CenteredOn(hoverDoor.Location.Center, hoverDoor.Rules.GetDoorSize(hoverDoor.Location.Orientation));
                    Rules.RemovePartNineSlice.Draw(rect, Direction.Zero, Color.White);
                    DrawRemovePartXRect(rect);
                    _.RemoveBlueprintDoor(hoverDoor, !IsEditingBlueprints);
                    // The door's mirrored copies are highlighted and removed along with it,
                    // matching what InputImpl does on click.
                    foreach (var mirroredDoor in GetMirroredDoors(hoverDoor))
                    {
                        rect = Rect.CenteredOn(mirroredDoor.Location.Center, mirroredDoor.Rules.GetDoorSize(mirroredDoor.Location.Orientation));
                        Rules.RemovePartNineSlice.Draw(rect, Direction.Zero, Color.White);
                        DrawRemovePartXRect(rect);
                        _.RemoveBlueprintDoor(mirroredDoor, !IsEditingBlueprints);
                    }
                    DrawCostTextUnderCursor(_, null);
                    _lastHoverPart = null;
                    return;
                }
                else
                {
                    // Real doors can only be restored outside blueprint editing. The is-pattern
                    // binds tighter than &&, so the mode check applies only to the right-hand
                    // side.
                    var hoverRegularDoor = !IsEditingBlueprints && 
                                           _editMode is EditMode.None or EditMode.UnRemovingDoors 
                        ? ship.Doors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc) : null;
                    bool unRemovingParts = false;
                    // A door qualifies for restoring only when no blueprint door matches it and
                    // the blueprint accepts a door at its location. Overlap is allowed, but an
                    // empty tile under the border is not.
                    if (hoverRegularDoor != null
                        && hoverRegularDoor.MatchingBlueprintDoor == null
                        && ship.BlueprintDoors.CanAddDoorAt(hoverRegularDoor.Location, allowEmptyUnderBorder: false, allowOverlap: true, addIntentionally: false))
                    {
                        using var _ = ShipUpdateInfo.Alloc(ship);
                        var rect = Rect.CenteredOn(hoverRegularDoor.Location.Center, hoverRegularDoor.Rules.GetDoorSize(hoverRegularDoor.Location.Orientation));
                        Rules.UnRemovePartNineSlice.Draw(rect, Direction.Zero, Color.White);
                        // The last argument is true here, while the matching call in InputImpl
                        // passes false.
                        _.TryAddBlueprintDoor(hoverRegularDoor.Rules, hoverRegularDoor.Location, !IsEditingBlueprints, false, true);
                        foreach (var mirroredDoor in GetMirroredDoors(hoverRegularDoor))
                        {
                            // Each mirrored door is rechecked on its own, because one side may
                            // already have a blueprint door or be blocked.
                            if (mirroredDoor.MatchingBlueprintDoor == null
                                && ship.BlueprintDoors.CanAddDoorAt(mirroredDoor.Location, allowEmptyUnderBorder: false, allowOverlap: true, addIntentionally: false))
                            {
                                rect = Rect.CenteredOn(mirroredDoor.Location.Center, mirroredDoor.Rules.GetDoorSize(mirroredDoor.Location.Orientation));
                                Rules.RemovePartNineSlice.Draw(rect, Direction.Zero, Color.White);
                                _.TryAddBlueprintDoor(mirroredDoor.Rules, mirroredDoor.Location, !IsEditingBlueprints, false, true);
                            }
                        }
                        using var cost = GetCost(_, true);
                        DrawCostTextUnderCursor(cost, ship);
                        _lastHoverPart = null;
                        return;
                    }
                    else if (!IsEditingBlueprints && _editMode is EditMode.None or EditMode.UnRemovingParts)
                    {
                        using var toRemove = TempHashSet<Part>.Alloc();
                        using var doorToRemove = TempHashSet<Door>.Alloc();
                        // Fills the two sets with real parts and doors to restore. They are then
                        // wrapped as PartInfo and DoorInfo, so they can be added back as blueprint
                        // entries.
                        GetPartsToUnRemove(ship, toRemove, doorToRemove, out var hoverWorld);
                        using var partInfos = TempList<PartInfo>.Alloc(toRemove.Select(p => new PartInfo(p)));
                        using var doorInfos = TempList<DoorInfo>.Alloc(doorToRemove.Select(d => new DoorInfo(d)));
                        if (partInfos.Count > 0)
                        {
                            using var _ = ShipUpdateInfo.Alloc(ship);
                            _.TryAddBlueprintParts(partInfos, !IsEditingBlueprints, false, false, false, out var invalidReason, doorInfos, true);
                            foreach (var part in toRemove)
                            {
                                var rect = Rules.UnRemovePartNineSlice;
                                rect.Draw((Rect)part.Rect, Direction.Zero, Color.White);
                            }
                            using var cost = GetCost(_, true);
                            DrawCostTextUnderCursor(cost, ship);
                            // Marks that the restore preview was drawn, so the removal preview
                            // below is skipped on the same frame and the two don't stack.
                            unRemovingParts = true;
                        }
                    }
                    if (!unRemovingParts && _editMode is EditMode.None or EditMode.RemovingParts)
                    {
                        using var parts = TempHashSet<BlueprintPart>.Alloc();
                        {
                            // The pooled builder receives any extra note from GetPartsToRemove.
                            // That note is appended to the cost text, or shown alone when nothing
                            // is removable.
                            using var textBuilder = TempStringBuilder.Alloc(out var extraCursorText);
                            GetPartsToRemove(ship, parts, out var hoverWorld, out var buffOrDebuffRemoved, extraCursorText);
                            if (parts.Count > 0)
                            {
                                using var _ = ShipUpdateInfo.Alloc(ship);
                                foreach (var part in parts)
                                {
                                    // Buff info is drawn for each removed part only when the
                                    // removal changes a buff or debuff.
                                    if (buffOrDebuffRemoved) DrawBuffInfoForPart(part);
                                    var rect = Rules.RemovePartNineSlice;
                                    rect.Draw((Rect)part.Rect, Direction.Zero, Color.White);
                                    DrawRemovePartXRect((Rect)part.Rect);
                                    // Parts are removed from the preview update one at a time, and
                                    // a failure only leaves that part out of the priced result.
                                    _.TryRemoveBlueprintPart(part, !IsEditingBlueprints, out var invalidReason, true, false);
                                }

                                DrawCrewPaths(_crewPaths);
                                DrawCostTextUnderCursor(_, extraCursorText.ToString());
                            }
                            else if (extraCursorText.Length > 0)
                            {
                                DrawTextUnderCursor(extraCursorText.ToString());
                            }
                        }
                    }
                }
            }
            // Runs after the transform scope has closed, so the status bars draw in world space.
            // Any early return above skips them.
            var hoverPart = ship.Parts.GetPartUnderWorldPoint(Sim.WorldMouseLoc);
            if (hoverPart != null && hoverPart.Damage > 0)
                Sim.Overlays.DrawStatusBarsFor(hoverPart, false, false);
        }

        protected override void InputImpl()
        {
            // The cursor is set before the ship check, so it shows even with no ship selected.
            Game.Cursor = Rules.RemovePartCursor;

            var ship = Sim.PlayerInput.GetSingleSelectedShip();
            if (ship == null) return;
            var localMouseLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
            // The mouse position in ship space, reduced to a part grid location, is used for the
            // tooltip lookups below.
            var dragStartPos = GetPartLoc(localMouseLoc);
            if (_editMode is EditMode.None or EditMode.RemovingDoors)
            {
                var hoverDoor = ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
                if (hoverDoor != null)
                {
                    if (Settings.PartToolTips)
                        Game.Gui.SetGameObjectForToolTip(hoverDoor);
                    // UseTool stays true while held, so moving over further doors during the same
                    // press removes each of them too.
                    if (Input.Inputs.Game.UseTool)
                    {
                        using var _ = ShipUpdateInfo.Alloc(ship);
                        _.RemoveBlueprintDoor(hoverDoor, !IsEditingBlueprints);
                        foreach (var door in GetMirroredDoors(hoverDoor))
                            _.RemoveBlueprintDoor(door, !IsEditingBlueprints);
                        // The update is applied with the door's world center passed as the
                        // location.
                        TryApplyUpdate(_, hoverDoor.WorldCenter);
                        _editMode = EditMode.RemovingDoors;
                    }
                }
            }
            if (!IsEditingBlueprints && _editMode is EditMode.None or EditMode.UnRemovingDoors)
            {
                var hoverRegularDoor = ship.Doors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
                if (hoverRegularDoor != null
                    && hoverRegularDoor.MatchingBlueprintDoor == null
                    && ship.BlueprintDoors.CanAddDoorAt(hoverRegularDoor.Location, allowEmptyUnderBorder: false, allowOverlap: true, addIntentionally: false))
                {
                    if (Settings.PartToolTips)
                        Game.Gui.SetGameObjectForToolTip(hoverRegularDoor);
                    if (Input.Inputs.Game.UseTool)
                    {
                        using var _ = ShipUpdateInfo.Alloc(ship);
                        // Unlike the preview, the last argument is false here.
                        _.TryAddBlueprintDoor(hoverRegularDoor.Rules, hoverRegularDoor.Location, !IsEditingBlueprints, false, false);
                        foreach (var mirroredDoor in GetMirroredDoors(hoverRegularDoor))
                        {
                            if (mirroredDoor.MatchingBlueprintDoor == null
                                && ship.BlueprintDoors.CanAddDoorAt(mirroredDoor.Location, allowEmptyUnderBorder: false, allowOverlap: true, addIntentionally: false))
                            {
                                _.TryAddBlueprintDoor(mirroredDoor.Rules, mirroredDoor.Location, !IsEditingBlueprints, false, false);
                            }
                        }
                        TryApplyUpdate(_, hoverRegularDoor.WorldCenter);
                        _editMode = EditMode.UnRemovingDoors;
                    }
                }
            }
            // Restoring parts runs before removal. If it fires, _editMode becomes UnRemovingParts,
            // which blocks the removal branch for the rest of the press.
            if (!IsEditingBlueprints && _editMode is EditMode.None or EditMode.UnRemovingParts)
            {
                if (Settings.PartToolTips)
                {
                    var hoverPart = ship.Parts[dragStartPos, PartRectType.Normal];
                    if (hoverPart != null)
                        Game.Gui.SetGameObjectForToolTip(hoverPart);
                }
                if (Input.Inputs.Game.UseTool)
                {
                    using var toRemove = TempHashSet<Part>.Alloc();
                    using var doorToRemove = TempHashSet<Door>.Alloc();
                    GetPartsToUnRemove(ship, toRemove, doorToRemove, out var hoverWorld);
                    using var partInfos = TempList<PartInfo>.Alloc(toRemove.Select(p => new PartInfo(p)));
                    using var doorInfos = TempList<DoorInfo>.Alloc(doorToRemove.Select(d => new DoorInfo(d)));
                    if (partInfos.Count > 0)
                    {
                        using var _ = ShipUpdateInfo.Alloc(ship);
                        var success = _.TryAddBlueprintParts(partInfos, !IsEditingBlueprints, false, false, addIntentionally: false, out var invalidReason, doorInfos, false);
                        if (success)
                        {
                            TryApplyUpdate(_, hoverWorld);
                        }
                        else
                        {
                            PlayErrorSound();
                            // The reason text appears only on the first frame of the press, so
                            // holding over an invalid spot doesn't spawn a floating text every
                            // frame.
                            if (Input.Inputs.Game.UseTool.WasPressed
                                && TryGetInvalidReasonText(invalidReason, out var text))
                            {
                                Game.Gui.CreateFloatingText(text, Sim.WorldMouseLoc, Color.White, 1.0f, duration: 1.0f);
                            }
                        }
                        // The mode is locked even when the add fails, so a failed restore does not
                        // fall through into removing parts while held.
                        _editMode = EditMode.UnRemovingParts;
                    }
                }
            }
            if (_editMode is EditMode.None or EditMode.RemovingParts)
            {
                if (Settings.PartToolTips)
                {
                    var hoverPart = ship.BlueprintParts[dragStartPos, PartRectType.Normal];
                    if (hoverPart != null)
                        Game.Gui.SetGameObjectForToolTip(hoverPart);
                }
                // In drag mode the brush selects an area while held, and the removal happens only
                // on release.
                var fillAreaOnInputButton = _buildModeProvider.Brush.UseDragMode;
                // Worked through for drag mode: the press frame enters on WasPressed, but the
                // check below is false, so nothing is removed and _isPressed becomes true. Held
                // frames enter through _isPressed and UseTool and still remove nothing. The
                // release frame enters through WasReleased, applies the removal and then clears
                // _isPressed. Without drag mode, every held frame removes whatever is under the
                // brush.
                if (Input.Inputs.Game.UseTool.WasPressed
                    || (_isPressed && (Input.Inputs.Game.UseTool || (fillAreaOnInputButton && Input.Inputs.Game.UseTool.WasReleased))))
                {
                    using var parts = TempHashSet<BlueprintPart>.Alloc();
                    GetPartsToRemove(ship, parts, out var hoverWorld, out _);
                    using var partsList = TempList<BlueprintPart>.Alloc(parts);
                    if (partsList.Count > 0)
                    {
                        if (!fillAreaOnInputButton || Input.Inputs.Game.UseTool.WasReleased)
                        {
                            using var update = ShipUpdateInfo.Alloc(ship);
                            if (update.TryRemoveBlueprintParts(partsList, !IsEditingBlueprints, out _))
                            {
                                TryApplyUpdate(update, hoverWorld);
                            }
                            else
                            {
                                // The first attempt failed, so it is redone with instance counts
                                // ignored and then validated separately. The callback flashes each
                                // part that prohibits the removal, showing the player what blocks
                                // it.
                                update.Clear();
                                update.TryRemoveBlueprintParts(partsList, addIntentionally: false, out var invalidReason, ignoreInstanceCounts: true);
                                update.TestValidity(!IsEditingBlueprints, out invalidReason, bp => Game.Gui.FlashProhibitingPart(bp));
                                PlayErrorSound();
                            }
                        }
                    }
                    _editMode = EditMode.RemovingParts;
                    // Follows the held state: it stays true during a drag and becomes false on the
                    // release frame.
                    _isPressed = Input.Inputs.Game.UseTool;
                }
                else _isPressed = false;
            }
            // Releasing the tool input ends the press, so the next press may choose any action
            // again.
            if (!Input.Inputs.Game.UseTool)
                _editMode = EditMode.None;
        }

        /// <summary>
        /// A tile is prohibited only when it lies outside the ship's maximum borders and holds no
        /// blueprint part. Out-of-bounds tiles that still hold parts stay brushable, so those parts
        /// can be removed.
        /// </summary>
        bool IBrushable.IsProhibitedTile(Ship ship, IntVector2 tile, out bool inBounds)
        {
            inBounds = ship.Rules.MaxBorders.Contains(tile);
            return !inBounds && !ship.BlueprintParts.HasPartAt(tile, PartRectType.Normal);
        }

        /// <summary>
        /// The rules of the blueprint part on the tile, or null when the tile is empty.
        /// </summary>
        object IBrushable.GetTileType(Ship ship, IntVector2 tile)
        {
            return ship.BlueprintParts[tile, PartRectType.Normal]?.Rules;
        }
    }
}
