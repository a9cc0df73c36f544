/*
 * Keeps the docking layout state and publishes the space left after docking through
 * _remainderRectProvider, moved to screen space and shrunk by RemainderPadding.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Children;

public partial class WidgetDockedChildren<TChild> {

    private readonly SimpleRectProvider _remainderRectProvider;
    private Rect _clientRelativeRemainderRect;
    private bool _needsLayout;
    private float _usedWidth;
    private float _usedHeight;
    private Vector2 p_widgetPadding;
    private Borders p_remainderPadding;

    /// <summary>
    /// Puts the space left after docking, shrunk by RemainderPadding, into screen space.
    /// </summary>
    private void RefreshRemainderRect() {
        Rect remainder = _clientRelativeRemainderRect;
        // E.g. a client at (100, 50) and a remainder at (10, 0) give (110, 50) before padding.
        remainder.X += ClientScreenRect.X;
        remainder.Y += ClientScreenRect.Y;
        _remainderRectProvider.ScreenRect = RemainderPadding.ShrinkRect(remainder);
    }
}
