using Halfling.Input;
using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// Carries the input button an event is about.
/// </summary>
public class InputButtonEventArgs : EventArgs {

    public IInputButton Button { get; }

    public InputButtonEventArgs(IInputButton button) {
        Button = button;
    }
}
