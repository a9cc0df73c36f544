namespace Halfling.Input;

/// <summary>
/// The two-dimensional int axes an <see cref="InputManager"/> builds from its axes.
/// </summary>
public enum InputInt2AxisID
{
    /// <summary>The cursor's location: CursorXLocation and CursorYLocation.</summary>
    MouseLocation,
}
