using Halfling.Geometry;
using System.Collections.Generic;

namespace Halfling.Gui.Components.Children;

/// <summary>
/// Places the children of a WidgetLayoutChildren inside its client rect.
/// </summary>
public interface ILayoutAlgorithm {

    /// <summary>
    /// Places the children in containerRect (client-local coordinates) with widgetPadding between
    /// them.
    /// </summary>
    void DoLayout(IEnumerable<Widget> children, Rect containerRect, Vector2 widgetPadding);

    /// <summary>
    /// True when this algorithm sets the child's width itself, so the child's auto-size must leave
    /// it alone.
    /// </summary>
    bool ShouldSuppressAutoWidth(Widget widget);

    /// <summary>
    /// True when this algorithm sets the child's height itself.
    /// </summary>
    bool ShouldSuppressAutoHeight(Widget widget);
}
