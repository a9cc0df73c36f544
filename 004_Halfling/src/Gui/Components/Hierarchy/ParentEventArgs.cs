using System;

namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// Carries the parent a widget is being linked to or unlinked from.
/// </summary>
public class ParentEventArgs : EventArgs {

    public IWidgetParent Parent { get; }

    public ParentEventArgs(IWidgetParent parent) {
        Parent = parent;
    }
}
