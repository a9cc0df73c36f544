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

/// <summary>
/// Brush tool that places doors of one rule type, either the door under the cursor plus its mirror
/// copies, or every valid spot at once.
/// </summary>
class DoorBrushState : BaseBuildState
{
    readonly DoorRules _door;
    readonly HashSet<DoorLocation> _addedDoors = new HashSet<DoorLocation>();
    readonly Vector2 _mouseLocOffset;
    Time _timeSelected;
    DoorLocation? _grabbedDoorLoc;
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
    }

    public override void OnSelected()
    {
        _timeSelected = App.Clock.Time;
        Settings.ShowInteriors = true;
    }

    public override void OnDeselected()
    {
        _isPressed = false;
    }

    /// <summary>
    /// Appends to the caller's list instead of returning one, so the caller can reuse a list across
    /// frames.
    /// </summary>
    void GetDoorsToAdd(Ship ship, DoorLocation doorLoc, List<DoorInfo> doors)
    {
        // Fill mode only applies when the spot under the cursor is itself valid; otherwise it
        // falls back to the single door and its mirrors.
        if (Inputs.Design.FillAllDoors.IsDown && ship.BlueprintDoors
                .CanAddDoorAt(doorLoc, false))
        {
            foreach (var loc in ship.BlueprintDoors.GetAllValidDoorLocations())
                doors.Add(new DoorInfo(_door, loc));
        }
        else
        {
            doors.Add(new DoorInfo(_door, doorLoc));
            foreach (var loc in GetMirroredDoorLocations(ship, doorLoc))
                doors.Add(new DoorInfo(_door, loc));
        }
    }

    /// <summary>
    /// Yields each mirror copy of the location once, never the location itself. With both axes on,
    /// up to three copies come out: the X flip, the X-then-Y flip and the Y flip.
    /// </summary>
    static IEnumerable<DoorLocation> GetMirroredDoorLocations(Ship ship, DoorLocation loc)
    {
        if (!Settings.BuildMirrorEnabled)
            yield break;
        // Seeded with the original so a door lying on a centerline, whose flip equals itself, is
        // not yielded again.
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
                var doubleFlippedLoc = flippedLoc.FlipY(ship.Metadata.GetBuildCenterlineY());
                if (!locs.Contains(doubleFlippedLoc))
                {
                    yield return doubleFlippedLoc;
                    locs.Add(doubleFlippedLoc);
                }
            }
        }
        // The Y-only flip is not added to the set because nothing is checked after it.
        if (Settings.BuildMirrorAxis.HasFlag(MirrorAxis.Horizontal))
        {
            var flippedLoc = loc.FlipY(ship.Metadata.GetBuildCenterlineY());
            if (!locs.Contains(flippedLoc))
                yield return flippedLoc;
        }
    }

    void DrawValidDoorLocations(Ship ship)
    {
        using var _ = App.Graphics.PushTransformMultiply(ship.WorldTransform);
        foreach (var doorLoc in ship.BlueprintDoors.GetAllValidDoorLocations())
        {
            // The color pulses between the two rule colors, timed from selection so each use
            // starts at the same phase.
            var color = Color.Lerp(
                Rules.LegalDoorLocationColor1,
                Rules.LegalDoorLocationColor2,
                Mathx.Wave(App.Clock.Time - _timeSelected, Rules.LegalDoorLocationInterval));
            ship.Rules.DefaultDoor.DrawBlueprint(doorLoc.Center, 0, doorLoc.Orientation, color, true);
        }
    }
}
