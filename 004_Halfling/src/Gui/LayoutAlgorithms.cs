using Halfling.Gui.Components.Children;
using Halfling.Gui.Layout;

namespace Halfling.Gui;

/// <summary>
/// Shared instances of the layout algorithms, for WidgetLayoutChildren.LayoutAlgorithm. The
/// algorithms keep no state between layouts, so one instance serves every container.
/// </summary>
public static class LayoutAlgorithms {

    /// <summary>A column from the top, each child stretched to the container's width.</summary>
    public static ILayoutAlgorithm StretchTopToBottom { get; } = new LayoutStretchAlgorithm(LayoutDirection.TopToBottom);

    /// <summary>A column from the bottom, each child stretched to the container's width.</summary>
    public static ILayoutAlgorithm StretchBottomToTop { get; } = new LayoutStretchAlgorithm(LayoutDirection.BottomToTop);

    /// <summary>A row from the left, each child stretched to the container's height.</summary>
    public static ILayoutAlgorithm StretchLeftToRight { get; } = new LayoutStretchAlgorithm(LayoutDirection.LeftToRight);

    /// <summary>A row from the right, each child stretched to the container's height.</summary>
    public static ILayoutAlgorithm StretchRightToLeft { get; } = new LayoutStretchAlgorithm(LayoutDirection.RightToLeft);

    /// <summary>Rows centered in the container, wrapping to a new row when one is full.</summary>
    public static ILayoutAlgorithm CenterMiddleByRow { get; } = new LayoutCenterAlgorithm(LayoutCenterAlgorithm.LayoutArrangement.MiddleByRow, true);

    /// <summary>Columns centered in the container, wrapping to a new column when one is full.</summary>
    public static ILayoutAlgorithm CenterMiddleByColumn { get; } = new LayoutCenterAlgorithm(LayoutCenterAlgorithm.LayoutArrangement.MiddleByColumn, true);

    /// <summary>One centered column along the container's top edge.</summary>
    public static ILayoutAlgorithm CenterTop { get; } = new LayoutCenterAlgorithm(LayoutCenterAlgorithm.LayoutArrangement.Top, false);

    /// <summary>Centered columns along the container's top edge, wrapping when one is full.</summary>
    public static ILayoutAlgorithm CenterTopWrap { get; } = new LayoutCenterAlgorithm(LayoutCenterAlgorithm.LayoutArrangement.Top, true);

    /// <summary>One centered column along the container's bottom edge.</summary>
    public static ILayoutAlgorithm CenterBottom { get; } = new LayoutCenterAlgorithm(LayoutCenterAlgorithm.LayoutArrangement.Bottom, false);

    /// <summary>Children side by side from the top-left corner, without wrapping.</summary>
    public static ILayoutAlgorithm TileTopLeftHorizontal { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopLeftHorizontal, false);

    /// <summary>Children side by side from the top-left corner, wrapping to a new line below.</summary>
    public static ILayoutAlgorithm TileTopLeftHorizontalWrap { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopLeftHorizontal, true);

    /// <summary>Children stacked from the top-left corner, without wrapping.</summary>
    public static ILayoutAlgorithm TileTopLeftVertical { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopLeftVertical, false);

    /// <summary>Children stacked from the top-left corner, wrapping to a new column on the right.</summary>
    public static ILayoutAlgorithm TileTopLeftVerticalWrap { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopLeftVertical, true);

    /// <summary>Children stacked from the top-right corner, without wrapping.</summary>
    public static ILayoutAlgorithm TileTopRightVertical { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.TopRightVertical, false);

    /// <summary>Children side by side from the bottom-left corner, without wrapping.</summary>
    public static ILayoutAlgorithm TileBottomLeftHorizontal { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.BottomLeftHorizontal, false);

    /// <summary>Children side by side from the bottom-right corner, without wrapping.</summary>
    public static ILayoutAlgorithm TileBottomRightHorizontal { get; } = new LayoutTileAlgorithm(LayoutTileAlgorithm.LayoutDirection.BottomRightHorizontal, false);
}
