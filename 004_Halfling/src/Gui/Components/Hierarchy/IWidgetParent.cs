using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.ToolTips;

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

    /// <summary>
    /// Gets the display that shows the tooltips of children that name none.
    /// </summary>
    IToolTipDisplay? ToolTipDisplay { get; }

    /// <summary>
    /// Gets the widget the children belong to, or null for a GUI root.
    /// </summary>
    Widget? Widget { get; }
}
