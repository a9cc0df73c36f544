using System;

namespace Halfling.Gui.Components.Toggles;

/// <summary>
/// A boolean that tells when it changes; toggles drive the active state of widgets and
/// components (see ActiveStateToggleCollection).
/// </summary>
public interface IToggle {

    /// <summary>
    /// Occurs when Value changes.
    /// </summary>
    event EventHandler<EventArgs>? ValueChanged;

    /// <summary>
    /// Gets the current value.
    /// </summary>
    bool Value { get; }
}
