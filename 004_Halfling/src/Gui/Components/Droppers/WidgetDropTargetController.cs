using Halfling.Events;
using Halfling.Gui.Components.Focus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Components.Droppers;

/// <summary>
/// Shows a drop target (a list, a menu) over the widgets of the root while a focus controller
/// holds focus, and hides it when the focus is lost. The target is chained to the widget, so
/// presses on it count as presses on the widget.
/// </summary>
public class WidgetDropTargetController : WidgetComponent {

    private readonly IFocusStateProvider _focusStateProvider;
    private Widget? p_dropTarget;
    private IGuiRoot? _shownIn;

    /// <summary>
    /// Occurs when DropTarget is replaced, with the old and the new target.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<Widget>>? DropTargetChanged;

    /// <summary>
    /// Occurs when the target has been shown.
    /// </summary>
    public event EventHandler<EventArgs>? TargetShown;

    /// <summary>
    /// Occurs when the target has been hidden.
    /// </summary>
    public event EventHandler<EventArgs>? TargetHidden;

    /// <summary>
    /// Gets or sets the widget shown while focused; null for none.
    /// </summary>
    public Widget? DropTarget {
        get => p_dropTarget;
        set {
            if (value == p_dropTarget) {
                return;
            }
            Widget? old = p_dropTarget;
            bool shown = _shownIn != null;
            if (shown) {
                HideTarget();
            }
            p_dropTarget = value;
            if (p_dropTarget != null) {
                p_dropTarget.SelfActive = false;
            }
            DropTargetChanged?.Invoke(this, new ValueChangedEventArgs<Widget>(old!, value!));
            if (shown || _focusStateProvider.IsFocused) {
                ShowTarget();
            }
        }
    }

    /// <summary>
    /// Gets whether the target is shown now.
    /// </summary>
    public bool IsTargetShown => _shownIn != null;

    public WidgetDropTargetController(IFocusStateProvider focusStateProvider) {
        _focusStateProvider = focusStateProvider ?? throw new ArgumentNullException(nameof(focusStateProvider));
        _focusStateProvider.Focused += (_, _) => ShowTarget();
        _focusStateProvider.Defocused += (_, _) => HideTarget();
    }

    public void CopySettingsFrom(WidgetDropTargetController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        base.CopySettingsFrom(other);
    }

    public override IEnumerable<Widget> GetChainedWidgets() {
        return p_dropTarget != null ? new[] { p_dropTarget } : Enumerable.Empty<Widget>();
    }

    protected override void OnComponentDeactivated() {
        HideTarget();
    }

    private void ShowTarget() {
        IGuiRoot? root = Widget?.Root;
        if (p_dropTarget == null || root == null || !IsActive || _shownIn != null) {
            return;
        }
        _shownIn = root;
        root.AddDropTarget(p_dropTarget);
        p_dropTarget.SelfActive = true;
        TargetShown?.Invoke(this, EventArgs.Empty);
    }

    private void HideTarget() {
        if (_shownIn == null) {
            return;
        }
        IGuiRoot root = _shownIn;
        _shownIn = null;
        if (p_dropTarget != null) {
            p_dropTarget.SelfActive = false;
            root.RemoveDropTarget(p_dropTarget);
        }
        TargetHidden?.Invoke(this, EventArgs.Empty);
    }
}
