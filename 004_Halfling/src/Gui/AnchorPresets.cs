using Halfling.Geometry;

namespace Halfling.Gui;

/// <summary>
/// Common values for Widget.AnchorRect. An anchor rect is in normalized 0 to 1 space of the
/// parent's rect: X and Y give where the widget's Rect is measured from, Width and Height how much
/// of the parent's size the widget stretches over besides its own Rect size.
/// </summary>
public static class AnchorPresets {

    /// <summary>Anchored to the parent's top-left corner, no stretch.</summary>
    public static Rect TopLeft => new Rect(0f, 0f, 0f, 0f);

    /// <summary>Anchored to the middle of the parent's top edge, no stretch.</summary>
    public static Rect TopCenter => new Rect(0.5f, 0f, 0f, 0f);

    /// <summary>Anchored to the parent's top-right corner, no stretch.</summary>
    public static Rect TopRight => new Rect(1f, 0f, 0f, 0f);

    /// <summary>Anchored to the parent's center, no stretch.</summary>
    public static Rect Center => new Rect(0.5f, 0.5f, 0f, 0f);

    /// <summary>Anchored to the parent's bottom-left corner, no stretch.</summary>
    public static Rect BottomLeft => new Rect(0f, 1f, 0f, 0f);

    /// <summary>Anchored to the middle of the parent's bottom edge, no stretch.</summary>
    public static Rect BottomCenter => new Rect(0.5f, 1f, 0f, 0f);

    /// <summary>Anchored to the parent's bottom-right corner, no stretch.</summary>
    public static Rect BottomRight => new Rect(1f, 1f, 0f, 0f);

    /// <summary>Stretched over the parent's whole rect.</summary>
    public static Rect Fill => new Rect(0f, 0f, 1f, 1f);

    /// <summary>Along the parent's left edge, stretched over its height.</summary>
    public static Rect LeftStretch => new Rect(0f, 0f, 0f, 1f);

    /// <summary>Along the parent's right edge, stretched over its height.</summary>
    public static Rect RightStretch => new Rect(1f, 0f, 0f, 1f);

    /// <summary>Along the parent's top edge, stretched over its width.</summary>
    public static Rect TopStretch => new Rect(0f, 0f, 1f, 0f);

    /// <summary>Along the parent's bottom edge, stretched over its width.</summary>
    public static Rect BottomStretch => new Rect(0f, 1f, 1f, 0f);
}
