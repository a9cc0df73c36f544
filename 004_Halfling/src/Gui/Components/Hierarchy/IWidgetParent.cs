using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Hierarchy;

/// <summary>
/// Something a widget can be the child of: a children component of another widget, or a GUI root.
/// </summary>
public interface IWidgetParent {

    /// <summary>
    /// Gets the frame events children chain onto.
    /// </summary>
    IFrameEvents FrameEvents { get; }

    /// <summary>
    /// Gets the active, input and rendering state children follow.
    /// </summary>
    IWidgetStatus WidgetStatus { get; }

    /// <summary>
    /// Gets the rect children are anchored in.
    /// </summary>
    IRectProvider RectProvider { get; }
}
