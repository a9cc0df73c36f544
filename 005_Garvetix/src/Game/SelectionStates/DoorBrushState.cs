/*
 * Lets the player place one door type on the selected ship's blueprint, either by clicking or by
 * dragging over door places. Each frame, DrawOverlayImpl and InputImpl both call TryGetUpdate. It
 * turns the cursor into the door place under it, plus its mirror copies (or, with the fill input
 * held, every valid place), and builds a ShipUpdateInfo from them. The overlay draws that update
 * and its cost, and input applies it with TryApplyUpdate. _addedDoors remembers the places filled
 * during one held press, so a drag never places the same door twice. When built with a grabbed
 * door location, the first placement also removes the door there, which turns the placement into a
 * move.
 */
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Doors;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.SelectionStates;

class DoorBrushState : BaseBuildState
{
    /// <summary>
    /// The ship must have these same ShipRules; for any other ship, drawing and input return early.
    /// </summary>
    readonly DoorRules _door;
    /// <summary>
    /// Cleared on every frame UseTool is up, so each new press starts empty.
    /// </summary>
    readonly HashSet<DoorLocation> _addedDoors = new HashSet<DoorLocation>();
    /// <summary>
    /// Added to the cursor's ship-space point, so a grabbed door keeps the offset it had from the
    /// cursor at grab time.
    /// </summary>
    readonly Vector2 _mouseLocOffset;
    /// <summary>
    /// Phase origin for the blend of valid-place colors in DrawValidDoorLocations.
    /// </summary>
    Time _timeSelected;
    DoorLocation? _grabbedDoorLoc;
    /// <summary>
    /// Only InputImpl sets this, so a press that began in another state and drags in here does not
    /// place doors.
    /// </summary>
    protected bool _isPressed;

    public DoorBrushState(
        GameRoot game,
        IBuildModeProvider buildModeProvider,
        DoorRules door,
        Vector2 mouseLocOffset = default,
        DoorLocation? grabbedDoorLoc = null)
        : base(game, buildModeProvider)
    {
        if (door is null)
            throw new ArgumentNullException(nameof(door));
        _door = door;
        _mouseLocOffset = mouseLocOffset;
        _grabbedDoorLoc = grabbedDoorLoc;
        // The grabbed door is taken off by the first placement only.
        if (grabbedDoorLoc.HasValue)
            Executed += (_, _) => _grabbedDoorLoc = null;
    }

    public override void OnSelected()
    {
        _timeSelected = App.Clock.Time;
        // Interiors are switched on on every selection; OnDeselected does not switch them off
        // again.
        Settings.ShowInteriors = true;
    }

    public override void OnDeselected()
    {
        // Drops a held drag, so selecting the brush again needs a fresh press.
        _isPressed = false;
    }

    protected override void DrawOverlayImpl()
    {
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null || ship.Rules != _door.ShipRules)
            return;
        DrawValidDoorLocations(ship);
        using var sui = ShipUpdateInfo.Alloc(ship);
        using var doors = TempList<DoorInfo>.Alloc();
        // When this is false but a door place was found, doors is still filled, so the preview
        // shows where the doors would go.
        bool valid = TryGetUpdate(ship, sui, doors, out var shipPoint);
        using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
        {
            // With no door place under the cursor, the door follows the cursor as invalid.
            if (doors.Count == 0)
                _door.DrawBlueprint(shipPoint, 0, DoorOrientation.Vertical, Color.White, false);
            // Distinct drops repeats; for example the cursor's door is listed both first and again
            // by GetDoorsToAdd. A door draws as valid only when the whole update is valid and that
            // door is in the update's add list, so a mirror copy that doesn't fit draws as
            // invalid.
            foreach (var d in doors.Distinct())
                _door.DrawBlueprint(d.Location.Center, 0, d.Location.Orientation, Color.White, valid && sui.BlueprintDoorsToAdd.Contains(d));
        }
        // The update's cost when it is valid; otherwise the plain price of one door.
        DrawCostTextUnderCursor(valid ? GetCost(sui) : _door.Cost);
    }

    /// <summary>
    /// A press on a door place, or a drag over several, places the door there (with its mirror
    /// copies, or on every valid place in fill mode); each place once a press.
    /// </summary>
    protected override void InputImpl()
    {
        if (!Inputs.Game.UseTool.IsDown)
            _addedDoors.Clear();
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship == null || ship.Rules != _door.ShipRules)
            return;
        // Runs on a fresh press, or on every frame of a press still held since it began in this
        // state.
        if (Inputs.Game.UseTool.WasPressed || _isPressed && Inputs.Game.UseTool.IsDown)
        {
            using var sui = ShipUpdateInfo.Alloc(ship);
            using var doors = TempList<DoorInfo>.Alloc();
            if (TryGetUpdate(ship, sui, doors, out _))
            {
                // doors[0] is the door under the cursor. If this press already placed it, nothing
                // is applied, so hovering over it does not apply it again every frame.
                if (!_addedDoors.Contains(doors[0].Location) && TryApplyUpdate(sui, ship.TransformPointToWorld(doors[0].Location.Center)))
                {
                    // Mirror and fill doors are recorded too, so dragging onto one of them later
                    // in the press doesn't apply them again.
                    foreach (var d in sui.BlueprintDoorsToAdd)
                        _addedDoors.Add(d.Location);
                }
            }
            else if (Inputs.Game.UseTool.WasPressed)
                PlayErrorSound();
            _isPressed = Inputs.Game.UseTool.IsDown;
        }
        else
            _isPressed = false;
    }

    /// <summary>
    /// Fills <paramref name="doors"/> with the doors a click would place, the one under the cursor
    /// first, and <paramref name="sui"/> with the update that places those that fit (a grabbed
    /// door leaves in it; with overwrite on, a door in the way too). False when there is no door
    /// place under the cursor or the door can't go there (or already stands there).
    /// </summary>
    bool TryGetUpdate(Ship ship, ShipUpdateInfo sui, List<DoorInfo> doors, out Vector2 shipPoint)
    {
        // The offset is added in ship space, after the conversion from world space.
        shipPoint = ship.TransformPointFromWorld(Sim.WorldMouseLoc) + _mouseLocOffset;
        if (GetBlueprintDoorLocation(ship, shipPoint) is not { } doorLoc)
            return false;
        // Callers rely on the cursor's door being first.
        doors.Add(new DoorInfo(_door, doorLoc));
        GetDoorsToAdd(ship, doorLoc, doors);
        // Every add and remove below gets false while blueprints are being edited.
        bool permanent = !IsEditingBlueprints;
        // The grabbed door is removed first, and only if a door still stands at that place. This
        // lets its copy go back into the same place.
        if (_grabbedDoorLoc is { } grabbedLoc && ship.BlueprintDoors[grabbedLoc] is { } grabbed)
            sui.RemoveBlueprintDoor(grabbed, permanent);
        foreach (var d in doors.Distinct())
        {
            // A place that can't take a door is skipped; the return value then decides whether the
            // cursor's own door made it in.
            if (!ship.BlueprintDoors.CanAddDoorAt(d.Location, true))
                continue;
            if (sui.GetCurrentBlueprintDoorAtLocation(d.Location) is { } existing)
            {
                // The same door already there needs nothing. A different door stays unless
                // overwrite is on.
                if (existing == d || !Settings.BuildAllowOverwrite)
                    continue;
                sui.RemoveBlueprintDoor(existing, permanent);
            }
            sui.AddBlueprintDoor(d, permanent);
        }
        // A grabbed door put back where it was is a placement that changes nothing.
        return sui.GetCurrentBlueprintDoorAtLocation(doorLoc) == doors[0] && (sui.HasModifications || _grabbedDoorLoc.HasValue);
    }

    void GetDoorsToAdd(Ship ship, DoorLocation doorLoc, List<DoorInfo> doors)
    {
        // Filling needs the cursor's own place to accept a door; otherwise only it and its mirror
        // copies are listed.
        if (Inputs.Design.FillAllDoors.IsDown && ship.BlueprintDoors
                .CanAddDoorAt(doorLoc, false))
        {
            foreach (var loc in ship.BlueprintDoors.GetAllValidDoorLocations())
                doors.Add(new DoorInfo(_door, loc));
        }
        else
        {
            // This repeats the door TryGetUpdate already added at index 0; the Distinct calls
            // remove the repeat.
            doors.Add(new DoorInfo(_door, doorLoc));
            foreach (var loc in GetMirroredDoorLocations(ship, doorLoc))
                doors.Add(new DoorInfo(_door, loc));
        }
    }

    /// <summary>
    /// Yields the reflections of loc about the ship's build centerlines for each enabled axis,
    /// skipping any that equals loc or an earlier result. With both axes on, it yields the X flip,
    /// then the X-then-Y flip, then the Y flip, so up to three. If FlipX returns loc itself, that
    /// copy is skipped.
    /// </summary>
    static IEnumerable<DoorLocation> GetMirroredDoorLocations(Ship ship, DoorLocation loc)
    {
        if (!Settings.BuildMirrorEnabled)
            yield break;
        // The pooled set is disposed when iteration ends or the enumerator is disposed.
        using var locs = TempHashSet<DoorLocation>.Alloc();
        locs.Add(loc);
        if (Settings.BuildMirrorAxis.HasFlag(MirrorAxis.Vertical))
        {
            var flippedLoc = loc.FlipX(ship.Metadata.GetBuildCenterlineX());
            if (!locs.Contains(flippedLoc))
            {
                yield return flippedLoc;
                locs.Add(flippedLoc);
            }

            if (Settings.BuildMirrorAxis.HasFlag(MirrorAxis.Horizontal))
            {
                // The diagonal copy exists only when both axes are on.
                var doubleFlippedLoc = flippedLoc.FlipY(ship.Metadata.GetBuildCenterlineY());
                if (!locs.Contains(doubleFlippedLoc))
                {
                    yield return doubleFlippedLoc;
                    locs.Add(doubleFlippedLoc);
                }
            }
        }
        if (Settings.BuildMirrorAxis.HasFlag(MirrorAxis.Horizontal))
        {
            var flippedLoc = loc.FlipY(ship.Metadata.GetBuildCenterlineY());
            // This is the last check, so the Y flip is not added to locs.
            if (!locs.Contains(flippedLoc))
                yield return flippedLoc;
        }
    }

    void DrawValidDoorLocations(Ship ship)
    {
        using var _ = App.Graphics.PushTransformMultiply(ship.WorldTransform);
        foreach (var doorLoc in ship.BlueprintDoors.GetAllValidDoorLocations())
        {
            // Blends the two rule colors by Mathx.Wave of the time since selection and
            // LegalDoorLocationInterval. It is the same for every place in a frame.
            var color = Color.Lerp(
                Rules.LegalDoorLocationColor1,
                Rules.LegalDoorLocationColor2,
                Mathx.Wave(App.Clock.Time - _timeSelected, Rules.LegalDoorLocationInterval));
            // Places are drawn with the ship's DefaultDoor, not the door being brushed.
            ship.Rules.DefaultDoor.DrawBlueprint(doorLoc.Center, 0, doorLoc.Orientation, color, true);
        }
    }
}
