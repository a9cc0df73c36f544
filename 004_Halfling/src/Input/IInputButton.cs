namespace Halfling.Input;

/// <summary>
/// An input that is down or up, this frame and the previous one.
/// </summary>
public interface IInputButton
{
    bool IsDown { get; }
    bool WasDown { get; }
    /// <summary>Down this frame and up the previous one.</summary>
    bool WasPressed { get; }
    /// <summary>Up this frame and down the previous one.</summary>
    bool WasReleased { get; }
}
