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

    // Other names the game's widgets use for these values, each as its callers read it.
    Everything = All,
    Fill = All,
    Highlight2 = All,
    InputResponsive = All,
    PreserveInnerAspect = All,
    ProportionalCenter = All,
    Roundness = All,
    ScaleWidthWithAspect = All,
    SkinNeighbors = All,
    ExtendLeft = All,
    ExtendRight = All,
    ExtendTop = All,
    Ignore = None,
    NoSlice = None,
    NoRendering = None,
    Off = None,
    NoBorder = None,
    UseCenter = Center,
    CenterTiled = Center,
    DisableEdges = Center,
    CenterW = Center,
    BottomMiddle = Bottom,
    SetBottom = Bottom,
    BottomPadding = Bottom,
    NoTopSide = Bottom,
    CenterLeft = Left,
    W = Left,
    LeftPadding = Left,
    SetLeft = Left,
    MiddleTop = Top,
    N = Top,
    // A bar along the bottom edge draws its top edge.
    FlipVertical = Top,
    TopBorder = Top,
    TopPadding = Top,
    SetTop = Top,
    Up = Top,
    NoBottomSide = Top,
    SetRight = Right,
    LeftOpen = Right,
    DownRight = BottomRight,
    UpRight = TopRight,
    CenterVertical = Left | Center | Right,
    AllButTopLeft = All & ~TopLeft,
}
