namespace Halfling.Input;

/// <summary>
/// The two-dimensional float axes an <see cref="InputManager"/> builds from its axes.
/// </summary>
public enum Input2AxisID
{
    /// <summary>Mouse movement this frame: MouseXVelocity and MouseYVelocity.</summary>
    MouseVelocity,
}
