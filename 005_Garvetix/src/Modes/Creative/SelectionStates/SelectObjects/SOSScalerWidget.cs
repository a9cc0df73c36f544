/*
 * Drag handle that scales a selected object. It sits at a selection-rect corner given in the
 * object's frame. Dragging records the scale at the start, draws a clamped ghost at the scale
 * implied by the mouse, and enqueues a transform input with that scale while keeping center and
 * rotation.
 */
using System;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects;

internal class SOSScalerWidget : DraggableSOSWidget<ITransformableSimObject>
{
    /// <summary>
    /// Which corner of the selection rect holds the handle, in the object's frame; fixed for the
    /// widget's lifetime.
    /// </summary>
    private readonly Direction _objRelativeDir;
    /// <summary>
    /// The object's scale when the drag began, the base that GetDragScale multiplies.
    /// </summary>
    private float _objDragStartScale;


    public SOSScalerWidget(SelectObjectsState state, SOSWidgetRules rules, ITransformableSimObject obj,
        Direction objRelativeDir)
        : base(state, rules, obj)
    {
        if (obj == null) throw new ArgumentNullException(nameof(obj));

        _objRelativeDir = objRelativeDir;
    }


    /// <summary>
    /// The handle's rotation follows the object's rotation plus its relative direction, turned back
    /// by 45 degrees.
    /// </summary>
    protected override Direction GetWorldRotation() => _objRelativeDir + _obj.WorldRotation - Angle.FromDegrees(45);

    /// <summary>
    /// Sits on the corner of the object's selection rect in the object-relative direction.
    /// </summary>
    protected override Vector2 GetWorldLocation() => GetSelectionRectPoint(_objRelativeDir);

    protected override void OnStartDragging(Vector2 worldMouseLoc)
    {
        _objDragStartScale = _obj.WorldScale;
    }

    protected override void OnDragging(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
        var newScale = GetDragScale(startWorldMouseLoc, curWorldMouseLoc);
        var obj = (SimObject)_obj;
        // An input is enqueued on each drag update. Each carries an absolute scale based on the
        // start scale, so repeated inputs do not compound.
        obj.Game.NetManager.EnqueueInput(
            new MPTransformObjectsInput(obj, _obj.WorldCenter, _obj.WorldRotation, newScale));
    }

    protected override void DrawDragUnderlay(float pixelToWorldScale, Vector2 startWorldMouseLoc,
        Vector2 curWorldMouseLoc)
    {
        var newScale = GetDragScale(startWorldMouseLoc, curWorldMouseLoc);
        // The ghost is clamped to the object's MinWorldScale..MaxWorldScale range before drawing.
        newScale = Mathx.Clamp(newScale, _obj.MinWorldScale, _obj.MaxWorldScale);
        _obj.DrawGhost(_obj.WorldCenter, _obj.WorldRotation, newScale,
            GameApp.Rules.CreativeMode.Gui.ObjectGhostColor);
    }

    /// <summary>
    /// Scales the start scale by how much the mouse's distance from the center has changed.
    /// Example: start scale 1.5, grabbed 40 units from the center, now 60 units away, gives 1.5 *
    /// 60 / 40 = 2.25.
    /// </summary>
    private float GetDragScale(Vector2 startWorldMouseLoc, Vector2 curWorldMouseLoc)
    {
        var distStartToCenter = _obj.WorldCenter.DistanceTo(ref startWorldMouseLoc);
        var distCenterToMouse = _obj.WorldCenter.DistanceTo(ref curWorldMouseLoc);
        return _objDragStartScale * (distCenterToMouse / distStartToCenter);
    }
}
