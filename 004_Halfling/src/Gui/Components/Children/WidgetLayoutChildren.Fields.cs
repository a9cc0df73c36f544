/*
 * Holds an optional layout algorithm, widget padding and a pending-layout flag.
 */
using Halfling.Geometry;

namespace Halfling.Gui.Components.Children;

public partial class WidgetLayoutChildren<TChild> {

    private ILayoutAlgorithm? p_layoutAlgorithm;
    private Vector2 p_widgetPadding;
    private bool _needsLayout;
}
