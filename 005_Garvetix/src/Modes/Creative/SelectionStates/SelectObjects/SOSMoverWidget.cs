/*
 * Provides the drag handle at the center of a movable object's selection rectangle, as that
 * rectangle is sized by the selection state, and keeps the handle unrotated. When a drag begins,
 * it records where the object's world center was.
 */
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects; 

internal class SOSMoverWidget : DraggableSOSWidget<ITransformableSimObject>
{
    private Vector2 _objDragStartCenter;



    public SOSMoverWidget( SelectObjectsState state, SOSWidgetRules rules,
        ITransformableSimObject obj )
        : base(state, rules, obj)
    {}
 
    protected override Vector2 GetWorldLocation() =>
        _state.GetSelectionRect(_obj).Center;

    protected override Direction GetWorldRotation() =>
        // don't rotate, otherwise it becomes confusing when it says move this direction
        Direction.Zero;

    protected override void OnStartDragging(Vector2 worldMouseLoc)
    {
        _objDragStartCenter = _obj.WorldCenter;
    }
}
