/*
 * Runs the build-mode grab tool. While hovering, it outlines the door or part under the cursor
 * with its mirror copies, and shows the cost of removing them all. A click hands over to a
 * DoorBrushState or PartBrushState that carries the grabbed item and its offset from the cursor.
 * Input and drawing then forward to that brush until it fires Executed. The GrabbedState setter
 * keeps only one brush selected and subscribed. Crew paths and extra cursor text are cached per
 * hovered part in _crewPaths and _extraCursorText, keyed by _lastHoverPart.
 */
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Text;
using EventHandler = System.EventHandler;
using Input = Garvetix.Input.Inputs;
using Strings = Garvetix.Localization.Strings;

namespace Garvetix.Game.SelectionStates;

class GrabPartState : BaseBuildState
{
    readonly Func<bool> _clearOnEscape;
    readonly Button _trashcanBtn;
    /// <summary>
    /// Crew paths for the hovered part, reused on every frame the cursor stays on that part.
    /// </summary>
    readonly List<(List<IntVector2>, CappedLine)> _crewPaths =
        new List<(List<IntVector2>, CappedLine)>();
    readonly StringBuilder _extraCursorText = new StringBuilder();
    /// <summary>
    /// The part whose info is in _crewPaths and _extraCursorText; setting it to null forces a
    /// rebuild on the next hover.
    /// </summary>
    Garvetix.Ships.Blueprints.BlueprintPart _lastHoverPart;
    BaseBuildState p_grabbedState;

    public override bool ClearOnEscape => _clearOnEscape();
    /// <summary>
    /// Both come from the brush, and are null while nothing is grabbed.
    /// </summary>
    public override string HudInfo => GrabbedState?.HudInfo;
    public override List<PendingFtlDrive> PendingFtlDrives => GrabbedState?.PendingFtlDrives;

    public BaseBuildState GrabbedState
    {
        get => p_grabbedState;
        set
        {
            // Assigning the current value again does nothing, so it neither reselects nor
            // subscribes twice.
            if (value != p_grabbedState)
            {
                if (p_grabbedState != null)
                {
                    // The old brush is unhooked before the swap, so its later Executed events
                    // can't clear the new one.
                    p_grabbedState.OnDeselected();
                    p_grabbedState.Executed -= OnGrabStateExecuted;
                }
                p_grabbedState = value;
                if (p_grabbedState != null)
                {
                    p_grabbedState.OnSelected();
                    p_grabbedState.Executed += OnGrabStateExecuted;
                }
            }
        }
    }

    public GrabPartState(GameRoot game, IBuildModeProvider buildModeProvider, Func<bool> clearOnEscape)
        : base(game, buildModeProvider)
    {
        if (clearOnEscape is null)
            throw new ArgumentNullException(nameof(clearOnEscape));
        _clearOnEscape = clearOnEscape;
        _trashcanBtn = new ImageButton(Rules.TrashcanSprite, Garvetix.Gui.WidgetRules.Instance.HudImageButton);
        _trashcanBtn.Size = new Vector2(50, 50);
        _trashcanBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/DeletePartTip");
        _trashcanBtn.Hotkey = Garvetix.Input.Inputs.Design.Delete;
        // Clears this instance's own grab; deselection and unhooking follow from the setter.
        _trashcanBtn.Clicked += (_, _) => GrabbedState = null;
    }

    public override bool TryReset()
    {
        if (GrabbedState != null)
        {
            GrabbedState = null;
            return true;
        }
        return false;
    }


    public override void GetContextButtons(List<Widget> btns)
    {
        base.GetContextButtons(btns);
        if (GrabbedState != null)
        {
            GrabbedState.GetContextButtons(btns);
            btns.Add(_trashcanBtn);
        }
    }

    public override void OnDeselected()
    {
        GrabbedState = null;
        // Reselecting the tool recomputes the crew paths.
        _lastHoverPart = null;
    }

    protected override void DrawUnderlayImpl()
    {
        GrabbedState?.DrawUnderlay();
    }

    protected override void DrawOverlayImpl()
    {
        if (GrabbedState != null)
        {
            // Forgetting the hovered part makes the info rebuild once the grab ends.
            _lastHoverPart = null;
            GrabbedState.DrawOverlay();
            return;
        }

        var ship = Sim.PlayerInput.GetSingleSelectedShip();
        if (ship is null)
        {
            _lastHoverPart = null;
            return;
        }

        // Everything after this draws in ship space until the transform is popped.
        using var transformPopper = App.Graphics.PushTransformMultiply(ship.WorldTransform);
        // Doors are checked before parts, both here and on click, so a door over a part wins.
        var door = ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
        if (door != null)
        {
            var doorLoc = door.Location;
            var doorCenter = doorLoc.Center;
            var doorSize = door.Rules.GetDoorSize(door.Location.Orientation);
            var rect = Rect.CenteredOn(ref doorCenter, ref doorSize);
            DrawRect(rect, Rules.GrabPartLineColor, Rules.GrabPartColor);
            // This pooled update only collects removals, so the door and its copies can be priced;
            // it is disposed without being applied here.
            using var updater = ShipUpdateInfo.Alloc(ship);
            updater.RemoveBlueprintDoor(door, !IsEditingBlueprints);
            foreach (var otherDoor in GetMirroredDoors(door))
            {
                doorLoc = otherDoor.Location;
                doorCenter = doorLoc.Center;
                doorSize = otherDoor.Rules.GetDoorSize(otherDoor.Location.Orientation);
                rect = Rect.CenteredOn(ref doorCenter, ref doorSize);
                DrawRect(rect, Rules.GrabPartLineColor, Rules.GrabPartColor);
                updater.RemoveBlueprintDoor(otherDoor, !IsEditingBlueprints);
            }
            var cost = GetCost(updater);
            DrawCostTextUnderCursor(cost, null);
            _lastHoverPart = null;
            return;
        }

        var sensitivity = IntVector2.One;
        var shipLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
        var partLoc = GetPartLoc(shipLoc, sensitivity);
        var partUnderCursor = ship.BlueprintParts[partLoc];
        if (partUnderCursor != null)
        {
            DrawBuffInfoForPart(partUnderCursor);
            var partRect = partUnderCursor.Rect;
            DrawRect(partRect, Rules.GrabPartLineColor, Rules.GrabPartColor);
            using var updater = ShipUpdateInfo.Alloc(ship);
            // As with doors, removals are collected only to price them, and GrabLeavesCorridors is
            // passed through.
            updater.TryRemoveBlueprintPart(partUnderCursor, !IsEditingBlueprints, out _,
                true, Settings.GrabLeavesCorridors);
            foreach (var otherPart in GetMirroredParts(partUnderCursor))
            {
                DrawBuffInfoForPart(otherPart);
                partRect = otherPart.Rect;
                DrawRect(partRect, Rules.GrabPartLineColor, Rules.GrabPartColor);
                updater.TryRemoveBlueprintPart(otherPart, !IsEditingBlueprints, out _,
                    true, Settings.GrabLeavesCorridors);
            }
            // Crew path info is rebuilt only when the hovered part changes, because it is kept
            // across frames.
            if (partUnderCursor != _lastHoverPart)
            {
                _crewPaths.Clear();
                _extraCursorText.Clear();
                GetCrewPathInfo(ship, partUnderCursor, _crewPaths, _extraCursorText,
                    (part, id) => GetToggleMode(ship, part, id), null, 0);
            }
            DrawCrewPaths(_crewPaths);
            DrawCostTextUnderCursor(GetCost(updater),
                _extraCursorText.Length > 0 ? _extraCursorText.ToString() : null);
            _lastHoverPart = partUnderCursor;
            return;
        }

        // Nothing is under the cursor, so the cache is emptied.
        _crewPaths.Clear();
        _extraCursorText.Clear();
        _lastHoverPart = null;
    }

    /// <summary>
    /// With something grabbed, input goes to the state that places it. Otherwise a click picks up
    /// the door under the cursor, else the part: a brush of its type takes the cursor's offset
    /// from its middle (and a part its turn and settings), and takes it off where it was once it
    /// is placed.
    /// </summary>
    protected override void InputImpl()
    {
        if (GrabbedState != null)
        {
            GrabbedState.Input();
            return;
        }

        // The grab cursor is set only while nothing is grabbed; a held brush handles its own
        // cursor.
        Game.Cursor = Rules.GrabPartCursor;
        // A click the GUI already reacted to is ignored.
        if (!Garvetix.Input.Inputs.Game.UseTool.WasPressed || Game.Gui.Reacted)
            return;
        var ship = Sim.PlayerInput.GetSingleSelectedShip(true);
        if (ship is null)
            return;

        var shipLoc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
        var door = ship.BlueprintDoors.GetDoorUnderWorldPoint(Sim.WorldMouseLoc);
        if (door != null)
        {
            // The offset is the door's center minus the cursor, so the preview stays where it was
            // grabbed. Passing the location makes the first placement remove the original.
            GrabbedState = new DoorBrushState(Game, _buildModeProvider, door.Rules, door.Location.Center - shipLoc, door.Location);
        }
        else if (ship.BlueprintParts[GetPartLoc(shipLoc)] is { } part)
        {
            // The part's turn, its center offset from the cursor and its location go to the brush,
            // so placing the part moves it.
            var brush = new PartBrushState(Game, Game.Gui, _buildModeProvider, part.Rules, part.Rotation,
                ((Rect)part.Rect).Center - shipLoc, false, part.Location);
            // The predicate matches only this part.
            brush.SetPartMetadata(new PartMetadata(ship, part, p => p == part));
            GrabbedState = brush;
        }
    }

    void OnGrabStateExecuted(object sender, EventArgs e)
    {
        // Holding AppendSelection keeps the brush, so more copies can be placed.
        if (!Garvetix.Input.Inputs.Game.AppendSelection.IsDown)
            GrabbedState = null;
    }
}
