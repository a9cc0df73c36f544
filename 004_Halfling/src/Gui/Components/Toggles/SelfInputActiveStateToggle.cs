using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// On while a widget's SelfInputActive is true, or, inverted, while it is false.
/// </summary>
public class SelfInputActiveStateToggle : Toggle {

    private readonly Widget _widget;
    private readonly bool _inverted;

    public override bool Value => _widget.SelfInputActive != _inverted;

    public SelfInputActiveStateToggle(Widget widget, bool inverted = false) {
        _widget = widget ?? throw new ArgumentNullException(nameof(widget));
        _inverted = inverted;
        _widget.SelfInputActivated += (_, _) => OnValueChanged();
        _widget.SelfInputDeactivated += (_, _) => OnValueChanged();
    }
}
