using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;

namespace Garvetix.Modes.Creative.SelectionStates.SelectObjects;

internal class SOSConfigWidget : ClickableSOSWidget<IConfigurableSimObject>
{
    public SOSConfigWidget(SelectObjectsState state, SOSWidgetRules rules,
        IConfigurableSimObject obj)
        : base(state, rules, obj)
    {}



    /// <summary>
    /// Config widget stays upright so its 'X' is easy to hit.
    /// </summary>
    /// <summary>
    /// Sits on the top-right corner of the object's selection rect.
    /// </summary>
    protected override Vector2 GetWorldLocation() => GetSelectionRectPoint(Direction.UpRight);

    protected override Direction GetWorldRotation()
    {
        // don't rotate config widget, otherwise it's annoying to hit the 'X'.
        return Direction.Zero;
    }

    protected override void OnClicked()
    {
        _obj.ShowConfigWindow();
    }
}
