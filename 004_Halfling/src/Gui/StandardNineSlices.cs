namespace Halfling.Gui;

/// <summary>
/// Named sets of <see cref="NineSliceFlags"/>, the old name under which the game's widgets pick
/// which parts of a nine-slice are drawn.
/// </summary>
public static class StandardNineSlices {
    /// <summary>
    /// Every part: the eight border parts and the center.
    /// </summary>
    public const NineSliceFlags All = NineSliceFlags.All;
}
