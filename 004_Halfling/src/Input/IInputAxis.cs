namespace Halfling.Input;

/// <summary>
/// An input read as a value, this frame and the previous one.
/// </summary>
public interface IInputAxis<T>
{
    T Value { get; }
    T PrevValue { get; }
}
