namespace Halfling.Input;

/// <summary>
/// The int axes an <see cref="InputManager"/> reads.
/// </summary>
public enum InputIntAxisID
{
    /// <summary>The cursor's X, in pixels from the window's left edge.</summary>
    CursorXLocation,
    /// <summary>The cursor's Y, in pixels from the window's top edge.</summary>
    CursorYLocation,
}
