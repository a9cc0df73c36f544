namespace Halfling.Input;

/// <summary>
/// An input that raises events. While it has handlers it is registered with its
/// <see cref="InputManager"/>, which calls InvokeEvents on every poll.
/// </summary>
public interface IInputEventSource
{
    void InvokeEvents();
}
