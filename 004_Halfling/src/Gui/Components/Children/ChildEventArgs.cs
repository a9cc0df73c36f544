using System;

namespace Halfling.Gui.Components.Children;

/// <summary>
/// Carries a child added to or removed from a WidgetChildren collection.
/// </summary>
public class ChildEventArgs<TChild> : EventArgs
    where TChild : Widget {

    public TChild Child { get; }

    public ChildEventArgs(TChild child) {
        Child = child;
    }
}
