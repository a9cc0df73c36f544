using Halfling.Gui.Components.Focus;
using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// True while the controller's widget is focused (or, with focused false, while it is not).
/// </summary>
public class FocusStateToggle : Toggle {

    private readonly WidgetFocusController _controller;
    private readonly bool _focused;

    public override bool Value => _controller.IsFocused == _focused;

    public FocusStateToggle(WidgetFocusController controller, bool focused) {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _focused = focused;
        _controller.Focused += (_, _) => OnValueChanged();
        _controller.Defocused += (_, _) => OnValueChanged();
    }
}
