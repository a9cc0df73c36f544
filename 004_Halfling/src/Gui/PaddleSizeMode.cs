namespace Halfling.Gui;

/// <summary>
/// How the length of a scroll bar's paddle is worked out.
/// </summary>
public enum PaddleSizeMode {

    /// <summary>
    /// The paddle covers the share PaddleValueSize has of the range plus itself, like a page in
    /// view.
    /// </summary>
    Value,

    /// <summary>The paddle is PaddlePixelSize long.</summary>
    Pixels,
}
