using System;

namespace Halfling.Gui.Components;

/// <summary>
/// Carries a component added to or removed from a widget.
/// </summary>
public class WidgetComponentEventArgs : EventArgs {

    public WidgetComponent Component { get; }

    public WidgetComponentEventArgs(WidgetComponent component) {
        Component = component;
    }
}
