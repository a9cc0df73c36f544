namespace Halfling.Input;

/// <summary>
/// Set as <see cref="InputManager.InputFilter"/> to hide keyboard and mouse buttons from the
/// application, e.g. while a text field takes the typing.
/// </summary>
public interface IInputFilter
{
    /// <summary>
    /// False to read the button as up.
    /// </summary>
    bool AllowsInput(InputButtonID button);
}
