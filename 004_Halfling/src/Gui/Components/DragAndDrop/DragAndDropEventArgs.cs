using System;

namespace Halfling.Gui.Components.DragAndDrop;

/// <summary>
/// A drop received by a drag-and-drop target.
/// </summary>
public class DragAndDropEventArgs : EventArgs {

    /// <summary>
    /// Gets the widget the drag started from.
    /// </summary>
    public Widget SourceWidget { get; }

    /// <summary>
    /// Gets the data the source carries.
    /// </summary>
    public object? Data { get; }

    public DragAndDropEventArgs(Widget sourceWidget, object? data) {
        SourceWidget = sourceWidget;
        Data = data;
    }
}
