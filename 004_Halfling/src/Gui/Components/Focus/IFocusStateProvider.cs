using System;

namespace Halfling.Gui.Components.Focus;

/// <summary>
/// Something that can hold focus and tells when it gains or loses it.
/// </summary>
public interface IFocusStateProvider {

    event EventHandler<EventArgs>? Focused;

    event EventHandler<EventArgs>? Defocused;

    /// <summary>
    /// Gets whether it holds focus now.
    /// </summary>
    bool IsFocused { get; }
}
