/*
 * Drives the base class's weight tween from the widget's mouse events: entering tweens the weight
 * up, leaving tweens it back down.
 */
using System;

namespace Halfling.Gui.Components.Triggers;

/// <summary>
/// Tweens in while the mouse is over the widget, and out when it leaves.
/// </summary>
public class WidgetMouseOverTweenTrigger : BaseWidgetTweenTrigger {

    public WidgetMouseOverTweenTrigger(AddInfluencersCallback addInfluencers) : base(addInfluencers) {
    }

    protected WidgetMouseOverTweenTrigger(WidgetMouseOverTweenTrigger copyFrom) : base(copyFrom) {
    }

    /// <summary>
    /// The copy takes the callback and timing settings through the base copy constructor, but no
    /// widget or current tween position.
    /// </summary>
    public override IWidgetTrigger Clone() {
        return new WidgetMouseOverTweenTrigger(this);
    }

    protected override void OnAttached(Widget widget) {
        widget.MouseEntered += OnMouseEntered;
        widget.MouseLeft += OnMouseLeft;
    }

    protected override void OnDetached(Widget widget) {
        widget.MouseEntered -= OnMouseEntered;
        widget.MouseLeft -= OnMouseLeft;
        // The weight tweens back toward 0 on detach, so it does not stay where it was when the
        // mouse left.
        StopTween();
    }

    private void OnMouseEntered(object? sender, EventArgs e) {
        StartTween();
    }

    private void OnMouseLeft(object? sender, EventArgs e) {
        StopTween();
    }
}
