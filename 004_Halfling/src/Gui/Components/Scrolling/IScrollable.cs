using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using System;

namespace Halfling.Gui.Components.Scrolling;

/// <summary>
/// Contents shown through a clip rect that can be scrolled by an offset.
/// </summary>
public interface IScrollable : IContentsBoundsProvider {

    event EventHandler<RectEventArgs>? ClientScreenRectSizeChanged;

    /// <summary>Gets the rect the contents are seen through.</summary>
    Rect ClipScreenRect { get; }

    /// <summary>Gets or sets how far the contents are scrolled.</summary>
    Vector2 ScrollOffset { get; set; }
}
