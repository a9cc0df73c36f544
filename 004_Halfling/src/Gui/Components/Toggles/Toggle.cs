using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// A boolean condition that tells when it changes. Assigned in ActiveStateToggleCollection, it
/// drives the active state of a widget or component.
/// </summary>
public abstract class Toggle : IToggle {

    /// <summary>
    /// Occurs when Value may have changed.
    /// </summary>
    public event EventHandler<EventArgs>? ValueChanged;

    /// <summary>
    /// Gets the current value of the condition.
    /// </summary>
    public abstract bool Value { get; }

    protected void OnValueChanged() {
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }
}
