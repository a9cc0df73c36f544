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
}
