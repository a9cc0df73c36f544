/*
 * Shrinks a source rect by fixed Borders padding and republishes it through a SimpleRectProvider
 * that has this object as sender. It recomputes on each ScreenRectChanged of the source, and that
 * SimpleRectProvider raises the narrower location and size events when the new rect differs.
 */
using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Another rect shrunk by padding on each side; it follows the other rect's changes.
/// </summary>
public class PaddedRectProvider : IRectProvider {

    private readonly IRectProvider _source;
    private readonly SimpleRectProvider _srp;
    private readonly Borders _padding;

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

    /// <summary>
    /// Written as Geometry.Rect because the file has no using for Halfling.Geometry; the name
    /// resolves through the enclosing Halfling namespace.
    /// </summary>
    public Geometry.Rect ScreenRect => _srp.ScreenRect;

    public PaddedRectProvider(IRectProvider source, Borders padding) {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _srp = new SimpleRectProvider(padding.ShrinkRect(source.ScreenRect), this);
        _padding = padding;
        _source.ScreenRectChanged += (_, _) => Refresh();
    }

    private void Refresh() {
        _srp.ScreenRect = _padding.ShrinkRect(_source.ScreenRect);
    }
}
