namespace Halfling.Input;

/// <summary>
/// The mouse's buttons, as <see cref="Mouse"/>'s indexer takes them.
/// </summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
    Extra1,
    Extra2,
    /// <summary>Down in a frame in which the wheel turned up (away from the user).</summary>
    WheelUp,
    /// <summary>Down in a frame in which the wheel turned down.</summary>
    WheelDown,
}
