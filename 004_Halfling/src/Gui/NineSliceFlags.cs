using System;

namespace Halfling.Gui;

/// <summary>
/// Which of the nine parts of a nine-slice are drawn.
/// </summary>
[Flags]
public enum NineSliceFlags {
    None = 0,
    TopLeft = 1 << 0,
    Top = 1 << 1,
    TopRight = 1 << 2,
    Left = 1 << 3,
    Center = 1 << 4,
    Right = 1 << 5,
    BottomLeft = 1 << 6,
    Bottom = 1 << 7,
    BottomRight = 1 << 8,

    /// <summary>
    /// The eight border parts without the center.
    /// </summary>
    Borders = TopLeft | Top | TopRight | Left | Right | BottomLeft | Bottom | BottomRight,

    All = Borders | Center,
}
