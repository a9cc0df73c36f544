namespace Halfling.Input;

public partial class CharTypedEventArgs
{
    /// <summary>
    /// The character typed. Enter arrives as '\n'.
    /// </summary>
    public char Char { get; }
}
