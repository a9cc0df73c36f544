/*
 * Moves each edge of a source rect by a fixed offset and republishes the result through a
 * SimpleRectProvider, whose events carry this object as sender. Only the source's
 * ScreenRectChanged is watched, and the SimpleRectProvider setter raises the location and size
 * events itself.
 */
using Halfling.Geometry;
using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Another rect with each edge moved by an offset (positive moves an edge right or down); it
/// follows the other rect's changes.
/// </summary>
public class OffsetRectProvider : IRectProvider {

    private readonly IRectProvider _source;
    private readonly SimpleRectProvider _srp;
    private readonly float _left;
    private readonly float _top;
    private readonly float _right;
    private readonly float _bottom;

    public event EventHandler<RectEventArgs>? ScreenRectChanged {
        add => _srp.ScreenRectChanged += value;
        remove => _srp.ScreenRectChanged -= value;
    }

    public event EventHandler<RectEventArgs>? ScreenRectLocationChanged {
        add => _srp.ScreenRectLocationChanged += value;
        remove => _srp.ScreenRectLocationChanged -= value;
    }

    public event EventHandler<RectEventArgs>? ScreenRectSizeChanged {
        add => _srp.ScreenRectSizeChanged += value;
        remove => _srp.ScreenRectSizeChanged -= value;
    }

    public Rect ScreenRect => _srp.ScreenRect;

    public OffsetRectProvider(IRectProvider source, float left, float top, float right, float bottom) {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _left = left;
        _top = top;
        _right = right;
        _bottom = bottom;
        _srp = new SimpleRectProvider(Offset(source.ScreenRect), this);
        _source.ScreenRectChanged += (_, _) => _srp.ScreenRect = Offset(_source.ScreenRect);
    }

    private Rect Offset(Rect rect) {
        // The right edge is X + Width + _right, so the width changes by _right - _left. For rect
        // (10, 20, 100, 50) with offsets 5, 0, -5, 0 the result is (15, 20, 90, 50). Nothing
        // clamps the result, so large offsets can give a negative width.
        return new Rect(rect.X + _left, rect.Y + _top, rect.Width - _left + _right, rect.Height - _top + _bottom);
    }
}
