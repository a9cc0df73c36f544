namespace Halfling.Input;

/// <summary>
/// The float axes an <see cref="InputManager"/> reads.
/// </summary>
public enum InputAxisID
{
    /// <summary>Horizontal mouse movement this frame, in pixels.</summary>
    MouseXVelocity,
    /// <summary>Vertical mouse movement this frame, in pixels.</summary>
    MouseYVelocity,
    /// <summary>Wheel movement this frame, in notches; positive away from the user.</summary>
    MouseWheelVelocity,
}
