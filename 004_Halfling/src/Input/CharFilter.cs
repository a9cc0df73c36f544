namespace Halfling.Input
{
    /// <summary>
    /// Whether character <paramref name="c"/> may be typed into <paramref name="text"/> at
    /// <paramref name="index"/>.
    /// </summary>
    public delegate bool CharFilter(string text, int index, char c);
}
