using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// True while the widget's input is active (or, with inputActive false, while it is not).
/// </summary>
public class InputActiveToggle : Toggle {

    private readonly Widget _widget;
    private readonly bool _inputActive;

    public override bool Value => _widget.IsInputActive == _inputActive;

    public InputActiveToggle(Widget widget, bool inputActive) {
        _widget = widget ?? throw new ArgumentNullException(nameof(widget));
        _inputActive = inputActive;
        _widget.InputActivated += (_, _) => OnValueChanged();
        _widget.InputDeactivated += (_, _) => OnValueChanged();
    }
}
