namespace Halfling.Input;

public static class KeyExtensions
{
    /// <summary>
    /// The <see cref="Key"/> of a <see cref="ViKey"/> (the same value).
    /// </summary>
    public static Key ToKey(this ViKey key)
    {
        return (Key)(int)key;
    }
}
