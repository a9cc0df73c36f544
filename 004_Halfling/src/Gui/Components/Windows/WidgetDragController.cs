using Halfling.Geometry;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Windows;

/// <summary>
/// Drags a target widget: pressing the interaction button on this component's widget starts the
/// drag, and while the button is held the target follows the mouse. With a BoundsProvider the
/// target is kept inside its rect, and with MoveWhenBoundsChanged it is moved back inside when the
/// bounds change.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetDragController : WidgetComponent {

    private readonly Widget _target;
    private IRectProvider? p_boundsProvider;
    private bool _dragging;
    private Vector2 _lastMouse;

    /// <summary>
    /// Gets or sets the rect the target is kept inside, or null for none.
    /// </summary>
    public IRectProvider? BoundsProvider {
        get => p_boundsProvider;
        set {
            if (p_boundsProvider is not null) {
                p_boundsProvider.ScreenRectChanged -= OnBoundsChanged;
            }
            p_boundsProvider = value;
            if (p_boundsProvider is not null) {
                p_boundsProvider.ScreenRectChanged += OnBoundsChanged;
            }
        }
    }

    [Serialize(Optional = true)]
    public bool MoveWhenBoundsChanged { get; set; }

    /// <summary>
    /// Raised when a drag ends: the button is let go, or the component stops.
    /// </summary>
    public event EventHandler<EventArgs>? DragEnded;

    public WidgetDragController(Widget target) {
        _target = target ?? throw new ArgumentNullException(nameof(target));
    }

    public void CopySettingsFrom(WidgetDragController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        base.CopySettingsFrom(other);
        MoveWhenBoundsChanged = other.MoveWhenBoundsChanged;
    }

    protected internal override bool OnMouseEntered() {
        return CheckPress();
    }

    protected internal override bool OnMouseStayed() {
        return CheckPress();
    }

    private bool CheckPress() {
        if (!_dragging && IsActive && Widget is not null && Widget.Root is not null && Widget.IsInputActive
            && Widget.GlobalDefaultInteractionButton.WasPressed) {
            _dragging = true;
            _lastMouse = Widget.Root.UIMouseLocation;
            Widget.BeforeFrameInput += OnBeforeFrameInput;
            return true;
        }
        return false;
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        Widget? widget = Widget;
        if (widget is null || widget.Root is null || !IsActive || !Halfling.Gui.Widget.GlobalDefaultInteractionButton.IsDown) {
            StopDragging(widget);
            return;
        }

        Vector2 mouse = widget.Root.UIMouseLocation;
        Vector2 delta = mouse - _lastMouse;
        _lastMouse = mouse;
        if (delta != Vector2.Zero) {
            _target.Location += delta;
            KeepInBounds();
        }
    }

    private void StopDragging(Widget? widget) {
        if (_dragging) {
            _dragging = false;
            if (widget is not null) {
                widget.BeforeFrameInput -= OnBeforeFrameInput;
            }
            DragEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnComponentDetached(Widget widget) {
        StopDragging(widget);
    }

    private void OnBoundsChanged(object? sender, RectEventArgs e) {
        if (MoveWhenBoundsChanged) {
            KeepInBounds();
        }
    }

    /// <summary>
    /// Moves the target the least distance that puts it inside the bounds; a target larger than
    /// the bounds keeps its top-left corner inside.
    /// </summary>
    private void KeepInBounds() {
        if (p_boundsProvider is null || _target.Parent is null) {
            return;
        }
        Rect bounds = p_boundsProvider.ScreenRect;
        Rect rect = _target.ScreenRect;
        float dx = 0, dy = 0;
        if (rect.Right > bounds.Right) dx = bounds.Right - rect.Right;
        if (rect.Left + dx < bounds.Left) dx = bounds.Left - rect.Left;
        if (rect.Bottom > bounds.Bottom) dy = bounds.Bottom - rect.Bottom;
        if (rect.Top + dy < bounds.Top) dy = bounds.Top - rect.Top;
        if (dx != 0 || dy != 0) {
            _target.Location += new Vector2(dx, dy);
        }
    }
}
