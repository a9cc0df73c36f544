/*
 * Picks a mouse cursor from another component's input state each time the mouse enters or stays
 * over the widget. Highlighted gives HighlightedCursor and Pressed gives PressedCursor. The
 * request goes to the widget's root only when that root is an ICursorRequester.
 */
using Halfling.Windows;
using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// Shows a cursor while the mouse is over the widget: HighlightedCursor while it is highlighted,
/// PressedCursor while it is pressed.
/// </summary>
public class WidgetInputStateCursors : WidgetComponent {

    private readonly WidgetInputStateController _controller;

    public Cursor? HighlightedCursor { get; set; }

    public Cursor? PressedCursor { get; set; }

    public WidgetInputStateCursors(WidgetInputStateController controller) {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
    }

    public void CopySettingsFrom(WidgetInputStateCursors other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        HighlightedCursor = other.HighlightedCursor;
        PressedCursor = other.PressedCursor;
    }

    protected internal override bool OnMouseEntered() {
        RequestCursor();
        // Returning false leaves the mouse unconsumed, so this component never blocks widgets
        // behind it.
        return false;
    }

    protected internal override bool OnMouseStayed() {
        RequestCursor();
        return false;
    }

    private void RequestCursor() {
        // Any other state, such as HotkeyPressed or Disabled, gives null, and a null cursor sends
        // no request.
        Cursor? cursor = _controller.State switch {
            InputState.Highlighted => HighlightedCursor,
            InputState.Pressed => PressedCursor,
            _ => null,
        };
        if (cursor is not null && Widget?.Root is ICursorRequester root) {
            root.RequestCursor(cursor);
        }
    }
}
