using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Scrolling;

/// <summary>
/// Scrolls a scroll bar with the mouse wheel while the mouse is over the widget: each wheel step
/// moves the bar's value by IncrementAmount.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetScrollWheelController : WidgetComponent {

    private readonly ScrollBar _scrollBar;

    /// <summary>
    /// Gets or sets how far one wheel step scrolls.
    /// </summary>
    [Serialize(Optional = true)]
    public float IncrementAmount { get; set; } = 40f;

    /// <summary>
    /// Whether a wheel scroll is still moving the bar. This controller moves the bar the whole
    /// step at once, so none ever is.
    /// </summary>
    public bool IsSmoothScrolling => false;

    public WidgetScrollWheelController(ScrollBar scrollBar) {
        _scrollBar = scrollBar ?? throw new ArgumentNullException(nameof(scrollBar));
    }

    public void CopySettingsFrom(WidgetScrollWheelController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        IncrementAmount = other.IncrementAmount;
    }

    protected internal override bool OnMouseEntered() {
        return Scroll();
    }

    protected internal override bool OnMouseStayed() {
        return Scroll();
    }

    /// <summary>
    /// Wheeling up (positive) scrolls toward the start. Returns true when it scrolled.
    /// </summary>
    private bool Scroll() {
        if (App.Mouse is null || !_scrollBar.IsActive || Widget is null || !Widget.IsInputActive) {
            return false;
        }
        float wheel = App.Mouse.WheelVelocity;
        if (wheel == 0) {
            return false;
        }
        _scrollBar.Value -= wheel * IncrementAmount;
        return true;
    }
}
