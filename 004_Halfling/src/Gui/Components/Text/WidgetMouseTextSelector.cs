using Halfling.Geometry;
using Halfling.Gui.Components.Graphics;
using System;

namespace Halfling.Gui.Components.Text;

/// <summary>
/// Selects text with the mouse: pressing the interaction button on the widget puts the caret in
/// the gap of the text renderer nearest the mouse, and dragging with the button held selects from
/// there to the gap under the mouse. Does nothing while the renderer is inactive or reads XML
/// formatting.
/// </summary>
public class WidgetMouseTextSelector : WidgetComponent {

    private readonly WidgetTextRenderer _textRenderer;
    private readonly WidgetTextSelection _selection;
    private int _anchor;
    private bool _dragging;

    public WidgetMouseTextSelector(WidgetTextRenderer textRenderer, WidgetTextSelection selection) {
        _textRenderer = textRenderer ?? throw new ArgumentNullException(nameof(textRenderer));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
    }

    protected internal override bool OnMouseEntered() {
        return CheckPress();
    }

    protected internal override bool OnMouseStayed() {
        return CheckPress();
    }

    private bool CheckPress() {
        Widget? widget = Widget;
        if (_dragging || !IsActive || widget is null || widget.Root is null || !widget.IsInputActive
            || !Halfling.Gui.Widget.GlobalDefaultInteractionButton.WasPressed) {
            return false;
        }
        if (GetIndexAt(widget.Root.UIMouseLocation) is not int index) {
            return false;
        }

        _anchor = index;
        _selection.SetCaret(index);
        _dragging = true;
        widget.BeforeFrameInput += OnBeforeFrameInput;
        return false;
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        Widget? widget = Widget;
        if (widget is null || widget.Root is null || !IsActive || !Halfling.Gui.Widget.GlobalDefaultInteractionButton.IsDown) {
            StopDragging(widget);
            return;
        }
        if (GetIndexAt(widget.Root.UIMouseLocation) is int index) {
            _selection.Select(Math.Min(_anchor, index), Math.Abs(index - _anchor));
        }
    }

    /// <summary>
    /// The index of the gap nearest the point (0 for no text), or null when the renderer cannot
    /// tell.
    /// </summary>
    private int? GetIndexAt(Vector2 uiPoint) {
        if (!_textRenderer.IsActive || _textRenderer.XmlFormatting) {
            return null;
        }
        return _textRenderer.GetBestCaretLocation(uiPoint)?.NextCharIndex ?? 0;
    }

    private void StopDragging(Widget? widget) {
        if (_dragging) {
            _dragging = false;
            if (widget is not null) {
                widget.BeforeFrameInput -= OnBeforeFrameInput;
            }
        }
    }

    protected override void OnComponentDeactivated() {
        StopDragging(Widget);
    }

    protected override void OnComponentDetached(Widget widget) {
        StopDragging(widget);
    }
}
