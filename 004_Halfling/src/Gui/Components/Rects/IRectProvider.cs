using Halfling.Geometry;
using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Provides a rect in UI screen space and tells when it changes.
/// </summary>
public interface IRectProvider {

    event EventHandler<RectEventArgs> ScreenRectChanged;
    event EventHandler<RectEventArgs> ScreenRectLocationChanged;
    event EventHandler<RectEventArgs> ScreenRectSizeChanged;

    Rect ScreenRect { get; }
}
