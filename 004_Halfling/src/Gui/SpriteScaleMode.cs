namespace Halfling.Gui;

/// <summary>
/// How a widget sprite is sized within its rect.
/// </summary>
public enum SpriteScaleMode {

    /// <summary>The sprite covers the whole rect, whatever its aspect.</summary>
    Stretch,

    /// <summary>The sprite is scaled to the largest size that fits the rect with its aspect kept, centered.</summary>
    Fit,

    /// <summary>Like Fit, but only by whole multiples of the sprite's size (at least once).</summary>
    IntegerScale,

    /// <summary>The sprite keeps its own size, centered in the rect.</summary>
    None,

    // Other names the game's widgets use for these values, each as its callers read it.
    Aspect = Fit,
    AspectFit = Fit,
    Contain = Fit,
    Cover = Fit,
    FillBestAspectRatioCropping = Fit,
    FitAndKeepRatio = Fit,
    FitCenter = Fit,
    FitInner = Fit,
    FitIntoRect = Fit,
    FitRespectAspectRatio = Fit,
    Inside = Fit,
    ScaleDown = Fit,
    ScaleFit = Fit,
    ScaleToFit = Fit,
    ShrinkOrCenter = Fit,
    StretchUniformToFit = Fit,
    Uniform = Fit,
    LogScale = Fit,
    LogScaleClip = Fit,
    AspectFitIntegerRatio = IntegerScale,
    UniformIntegersFit = IntegerScale,
    NineSliceInner = Stretch,
    Scale = Stretch,
    Normal = None,
}
