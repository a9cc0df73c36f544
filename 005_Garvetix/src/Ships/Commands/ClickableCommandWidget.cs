/*
 * Raises a click when the mouse button is released while the pointer is still over the widget:
 * first through OnClicked, which may set a replacement command, then through the Clicked event.
 */
using System;

using Garvetix.Simulation;

using Halfling;
using Halfling.Geometry;
using Halfling.Gui;

#nullable enable
namespace Garvetix.Ships.Commands;

internal abstract class ClickableCommandWidget : CommandWidget
{
    public event EventHandler<EventArgs>? Clicked;

    protected ClickableCommandWidget(CommandWidgetRules rules, Command command)
        : base(rules, command)
    {
    }

    public override bool Input(float pixelToWorldScale, Vector2 origin, Vector2 worldMouseLoc,
                               ref Command? replacementCommand)
    {
        // The press state is read before base.Input updates it, so a release shows up as down
        // before the call and up after it.
        bool wasDown = IsMouseDown;

        var input = base.Input(pixelToWorldScale, origin, worldMouseLoc, ref replacementCommand);

        if (wasDown && !IsMouseDown && IsMouseOver)
        {
            OnClicked(ref replacementCommand);
            Clicked?.Invoke(this, EventArgs.Empty);
        }

        return input;
    }

    protected virtual void OnClicked(ref Command? replacementCommand)
    {
        // Noop
    }
}
