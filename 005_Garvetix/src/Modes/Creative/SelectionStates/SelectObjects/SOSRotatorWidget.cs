/*
 * Drag handle that rotates a selected object. It sits at a fixed direction relative to the object
 * and turns with it. Dragging records the object's rotation at the start, draws a ghost at the
 * rotation implied by the mouse, and enqueues a transform input with that rotation while keeping
 * center and scale.
 */
using System;
using Garvetix.Input;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects;

internal class SOSRotatorWidget : DraggableSOSWidget<ITransformableSimObject>
{
    /// <summary>
    /// Where the handle sits around the object, in the object's own frame; fixed for the widget's
    /// lifetime.
    /// </summary>
    private readonly Direction _objRelativeDir;
    /// <summary>
    /// The object's rotation when the drag began. Every new rotation is measured from this value.
    /// </summary>
    private Direction _objDragStartRot;


    public SOSRotatorWidget(SelectObjectsState state, SOSWidgetRules rules, ITransformableSimObject obj,
        Direction objRelativeDir)
        : base(state, rules, obj)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj));

        _objRelativeDir = objRelativeDir;
    }


    /// <summary>
    /// Adding the object's rotation keeps the handle aligned as the object turns.
    /// </summary>
    protected override Direction GetWorldRotation() => _objRelativeDir + _obj.WorldRotation;

    /// <summary>
    /// Sits on the edge of the object's selection rect in the object-relative direction.
    /// </summary>
    protected override Vector2 GetWorldLocation() => GetSelectionRectPoint(_objRelativeDir);

    protected override void OnStartDragging(Vector2 worldMouseLoc)
    {
        _objDragStartRot = _obj.WorldRotation;
    }

    protected override void OnDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
        var newRot = GetDragRotation(startWorldMouseLoc, curWorldMouseLoc);
        var obj = (SimObject)_obj;
        // An input is enqueued on each drag update. Each carries an absolute rotation based on the
        // start rotation, so repeated inputs do not add up.
        obj.Game.NetManager.EnqueueInput(new MPTransformObjectsInput(obj, _obj.WorldCenter, newRot, _obj.WorldScale));
    }

    protected override void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc,
        Vector2 curWorldMouseLoc)
    {
        var newRot = GetDragRotation(startWorldMouseLoc, curWorldMouseLoc);
        _obj.DrawGhost(_obj.WorldCenter, newRot, _obj.WorldScale, GameApp.Rules.CreativeMode.Gui.ObjectGhostColor);
    }

    /// <summary>
    /// Adds the angle swept by the mouse around the object's center since the drag began to the
    /// start rotation. A mouse moved from directly right of the center to directly above it sweeps
    /// a quarter turn, so the result is the start rotation plus a quarter turn.
    /// </summary>
    private Direction GetDragRotation(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
        var dirStartToMouse = _obj.WorldCenter.DirectionTo(ref startWorldMouseLoc);
        var dirCenterToMouse = _obj.WorldCenter.DirectionTo(ref curWorldMouseLoc);
        var mouseAngleDiff = dirStartToMouse.AngleTo(dirCenterToMouse);
        return _objDragStartRot + mouseAngleDiff;
    }
}
