/*
 * Wraps another IRectProvider and forwards ScreenRect and all three events to it, so callers can
 * read and watch the rect but get no setter through this type.
 */
using System;
using Halfling.Geometry;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Exposes another rect provider without the means to set its rect.
/// </summary>
public class ReadOnlyRectProvider : IRectProvider {

    private readonly IRectProvider _source;

    /// <summary>
    /// Handlers are added to the source itself, so the sender they receive is whatever the source
    /// raises with, not this wrapper.
    /// </summary>
    public event EventHandler<RectEventArgs> ScreenRectChanged {
        add => _source.ScreenRectChanged += value;
        remove => _source.ScreenRectChanged -= value;
    }

    public event EventHandler<RectEventArgs> ScreenRectLocationChanged {
        add => _source.ScreenRectLocationChanged += value;
        remove => _source.ScreenRectLocationChanged -= value;
    }

    public event EventHandler<RectEventArgs> ScreenRectSizeChanged {
        add => _source.ScreenRectSizeChanged += value;
        remove => _source.ScreenRectSizeChanged -= value;
    }

    public Rect ScreenRect => _source.ScreenRect;

    public ReadOnlyRectProvider(IRectProvider source) {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }
}
