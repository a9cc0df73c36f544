using Halfling.Geometry;
using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// An IRectProvider whose rect is set from outside. The events are raised with the sender given at
/// construction, so a class can expose one of these as its own rect.
/// </summary>
public class SimpleRectProvider : IRectProvider {

    public event EventHandler<RectEventArgs>? ScreenRectChanged;
    public event EventHandler<RectEventArgs>? ScreenRectLocationChanged;
    public event EventHandler<RectEventArgs>? ScreenRectSizeChanged;

    private readonly object? _sender;
    private Rect _screenRect;

    /// <summary>
    /// Gets or sets the rect. Setting a different rect raises the change events.
    /// </summary>
    public Rect ScreenRect {
        get => _screenRect;
        set {
            if (value != _screenRect) {
                Rect old = _screenRect;
                _screenRect = value;

                ScreenRectChanged?.Invoke(_sender ?? this, new RectEventArgs(value, old));
                if (value.Location != old.Location) {
                    ScreenRectLocationChanged?.Invoke(_sender ?? this, new RectEventArgs(value, old));
                }
                if (value.Size != old.Size) {
                    ScreenRectSizeChanged?.Invoke(_sender ?? this, new RectEventArgs(value, old));
                }
            }
        }
    }

    public SimpleRectProvider(Rect screenRect, object? sender = null) {
        _screenRect = screenRect;
        _sender = sender;
    }
}
