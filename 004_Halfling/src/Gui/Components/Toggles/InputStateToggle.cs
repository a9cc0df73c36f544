using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// True while the controller's input state is one of the given states.
/// </summary>
public class InputStateToggle : Toggle {

    private readonly WidgetInputStateController _controller;
    private readonly InputState _states;

    public override bool Value => (_controller.State & _states) != 0;

    public InputStateToggle(WidgetInputStateController controller, InputState states) {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _states = states;
        _controller.StateChanged += (_, _) => OnValueChanged();
    }
}
