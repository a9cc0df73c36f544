using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using Halfling.Windows;
using System;

namespace Halfling.Gui.Components.Windows;

/// <summary>
/// Resizes a target widget by its edges. The grab area is the outer rect minus the inner rect
/// (a window's border): pressing the interaction button there grabs the edges the press lies
/// beyond (left of the inner rect grabs the left edge, above and left grabs the top-left corner),
/// and while the button is held those edges follow the mouse. The size stays within MinSize and
/// MaxSize, and with a BoundsProvider the edges stay inside its rect. With ForceAspectRatio the
/// edges not grabbed follow, so width over height stays that ratio.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetResizeController : WidgetComponent {

    /// <summary>
    /// Occurs when a drag of the edges ends.
    /// </summary>
    public event EventHandler<EventArgs>? EdgeDragEnded;

    private readonly IRectProvider _outerRectProvider;
    private bool _left, _top, _right, _bottom;
    private bool _listening;

    /// <summary>
    /// Gets or sets the rect inside the grab area; presses inside it do not resize.
    /// </summary>
    public IRectProvider InnerRectProvider { get; set; }

    /// <summary>
    /// Gets or sets the widget that is resized.
    /// </summary>
    public Widget? ResizeTarget { get; set; }

    /// <summary>
    /// Gets or sets the rect the edges are kept inside, or null for none.
    /// </summary>
    public IRectProvider? BoundsProvider { get; set; }

    [Serialize(Optional = true)]
    public Vector2 MinSize { get; set; }

    [Serialize(Optional = true)]
    public Vector2 MaxSize { get; set; } = new Vector2(float.MaxValue, float.MaxValue);

    /// <summary>
    /// Gets or sets the width over height a resize keeps, or null to resize freely.
    /// </summary>
    [Serialize(Optional = true)]
    public float? ForceAspectRatio { get; set; }

    public Cursor? ResizeLeftCursor { get; set; }
    public Cursor? ResizeRightCursor { get; set; }
    public Cursor? ResizeTopCursor { get; set; }
    public Cursor? ResizeBottomCursor { get; set; }
    public Cursor? ResizeTopLeftCursor { get; set; }
    public Cursor? ResizeTopRightCursor { get; set; }
    public Cursor? ResizeBottomLeftCursor { get; set; }
    public Cursor? ResizeBottomRightCursor { get; set; }

    /// <summary>
    /// Gets whether edges are being dragged.
    /// </summary>
    public bool IsResizing => _left || _top || _right || _bottom;

    public WidgetResizeController(IRectProvider outerRectProvider, IRectProvider innerRectProvider, Widget? resizeTarget = null) {
        _outerRectProvider = outerRectProvider ?? throw new ArgumentNullException(nameof(outerRectProvider));
        InnerRectProvider = innerRectProvider ?? throw new ArgumentNullException(nameof(innerRectProvider));
        ResizeTarget = resizeTarget;
    }

    public void CopySettingsFrom(WidgetResizeController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        MinSize = other.MinSize;
        MaxSize = other.MaxSize;
        ForceAspectRatio = other.ForceAspectRatio;
        ResizeLeftCursor = other.ResizeLeftCursor;
        ResizeRightCursor = other.ResizeRightCursor;
        ResizeTopCursor = other.ResizeTopCursor;
        ResizeBottomCursor = other.ResizeBottomCursor;
        ResizeTopLeftCursor = other.ResizeTopLeftCursor;
        ResizeTopRightCursor = other.ResizeTopRightCursor;
        ResizeBottomLeftCursor = other.ResizeBottomLeftCursor;
        ResizeBottomRightCursor = other.ResizeBottomRightCursor;
    }

    /// <summary>
    /// Gets the cursor for the edges the mouse would grab at the UI point, or null outside the grab
    /// area.
    /// </summary>
    public Cursor? GetCursorAt(Vector2 uiPoint) {
        (bool left, bool top, bool right, bool bottom) = GetEdgesAt(uiPoint);
        return (left, top, right, bottom) switch {
            (true, true, _, _) => ResizeTopLeftCursor,
            (_, true, true, _) => ResizeTopRightCursor,
            (true, _, _, true) => ResizeBottomLeftCursor,
            (_, _, true, true) => ResizeBottomRightCursor,
            (true, _, _, _) => ResizeLeftCursor,
            (_, true, _, _) => ResizeTopCursor,
            (_, _, true, _) => ResizeRightCursor,
            (_, _, _, true) => ResizeBottomCursor,
            _ => null,
        };
    }

    protected internal override bool OnMouseEntered() {
        ShowCursor();
        return CheckPress();
    }

    protected internal override bool OnMouseStayed() {
        ShowCursor();
        return CheckPress();
    }

    /// <summary>
    /// Asks the root for the cursor of the edges under the mouse.
    /// </summary>
    private void ShowCursor() {
        if (IsActive && Widget?.Root is { } root && root is Input.ICursorRequester requester) {
            Cursor? cursor = GetCursorAt(root.UIMouseLocation);
            if (cursor is not null) {
                requester.RequestCursor(cursor);
            }
        }
    }

    private (bool left, bool top, bool right, bool bottom) GetEdgesAt(Vector2 point) {
        Rect outer = _outerRectProvider.ScreenRect;
        Rect inner = InnerRectProvider.ScreenRect;
        if (!outer.Contains(point) || inner.Contains(point)) {
            return default;
        }
        return (point.X < inner.Left, point.Y < inner.Top, point.X >= inner.Right, point.Y >= inner.Bottom);
    }

    private bool CheckPress() {
        Widget? widget = Widget;
        if (IsResizing || !IsActive || widget is null || widget.Root is null || !widget.IsInputActive
            || !Halfling.Gui.Widget.GlobalDefaultInteractionButton.WasPressed) {
            return false;
        }

        (_left, _top, _right, _bottom) = GetEdgesAt(widget.Root.UIMouseLocation);
        if (IsResizing && !_listening) {
            _listening = true;
            widget.BeforeFrameInput += OnBeforeFrameInput;
        }
        return IsResizing;
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        Widget? widget = Widget;
        Widget? target = ResizeTarget ?? widget;
        if (widget is null || widget.Root is null || target is null || !IsActive || !Halfling.Gui.Widget.GlobalDefaultInteractionButton.IsDown) {
            StopResizing(widget);
            return;
        }

        Vector2 mouse = widget.Root.UIMouseLocation;
        if (BoundsProvider is not null) {
            Rect bounds = BoundsProvider.ScreenRect;
            mouse = new Vector2(Math.Clamp(mouse.X, bounds.Left, bounds.Right), Math.Clamp(mouse.Y, bounds.Top, bounds.Bottom));
        }

        Rect rect = target.ScreenRect;
        float left = rect.Left, top = rect.Top, right = rect.Right, bottom = rect.Bottom;
        if (_left) left = Math.Clamp(mouse.X, right - MaxSize.X, right - MinSize.X);
        if (_right) right = Math.Clamp(mouse.X, left + MinSize.X, left + MaxSize.X);
        if (_top) top = Math.Clamp(mouse.Y, bottom - MaxSize.Y, bottom - MinSize.Y);
        if (_bottom) bottom = Math.Clamp(mouse.Y, top + MinSize.Y, top + MaxSize.Y);
        if (ForceAspectRatio is float ratio && ratio > 0) {
            KeepAspectRatio(ratio, rect, ref left, ref top, ref right, ref bottom);
        }

        Rect resized = Rect.FromEdges(left, top, right, bottom);
        if (resized != rect) {
            target.ScreenRect = resized;
        }
    }

    /// <summary>
    /// Makes the dragged rect keep the ratio: a side edge sets the width, a top or bottom edge the
    /// height, and a corner the smaller of the two (so the rect stays inside the one the mouse
    /// spans). The edges not grabbed stay where they were, except the ones across the grabbed
    /// edge, which move to fit; the size stays within MinSize, MaxSize and the bounds.
    /// </summary>
    private void KeepAspectRatio(float ratio, Rect rect, ref float left, ref float top, ref float right, ref float bottom) {
        bool horizontal = _left || _right, vertical = _top || _bottom;
        float width = right - left, height = bottom - top;
        if (horizontal && vertical) {
            width = Math.Min(width, height * ratio);
        }
        else if (vertical) {
            width = height * ratio;
        }

        // The width is kept where both it and the height it brings fit the limits.
        float maxWidth = Math.Min(MaxSize.X, MaxSize.Y * ratio);
        float minWidth = Math.Max(MinSize.X, MinSize.Y * ratio);
        if (BoundsProvider is not null) {
            Rect bounds = BoundsProvider.ScreenRect;
            maxWidth = Math.Min(maxWidth, _left ? rect.Right - bounds.Left : bounds.Right - rect.Left);
            maxWidth = Math.Min(maxWidth, (_top ? rect.Bottom - bounds.Top : bounds.Bottom - rect.Top) * ratio);
        }
        width = Math.Max(Math.Min(width, maxWidth), minWidth);
        height = width / ratio;

        if (_left) left = rect.Right - width; else right = rect.Left + width;
        if (_top) top = rect.Bottom - height; else bottom = rect.Top + height;
    }

    private void StopResizing(Widget? widget) {
        bool wasResizing = IsResizing;
        _left = _top = _right = _bottom = false;
        if (_listening) {
            _listening = false;
            if (widget is not null) {
                widget.BeforeFrameInput -= OnBeforeFrameInput;
            }
        }
        if (wasResizing) {
            EdgeDragEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnComponentDetached(Widget widget) {
        StopResizing(widget);
    }
}
