using Halfling.Events;
using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// Something with an input state (normal, highlighted, pressed...) that tells when it changes.
/// </summary>
public interface IInputStateProvider {

    /// <summary>
    /// Occurs when State changes, with the old and the new state.
    /// </summary>
    event EventHandler<ValueChangedEventArgs<InputState>>? InputStateChanged;

    /// <summary>
    /// Gets the current input state.
    /// </summary>
    InputState State { get; }
}
