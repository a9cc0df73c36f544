using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Which components of a two-dimensional property an influencer animates.
/// </summary>
[Flags]
public enum DimensionMask {
    None = 0,
    X = 1 << 0,
    Y = 1 << 1,
    All = X | Y,
    /// <summary>The width, for size influencers: the same as X.</summary>
    Width = X,
    /// <summary>The height, for size influencers: the same as Y.</summary>
    Height = Y,
    /// <summary>Both dimensions: the same as All.</summary>
    XY = X | Y,
    /// <summary>Both dimensions: the same as All.</summary>
    Both = X | Y,

    // Other names the game's widgets use for these values.
    Size = All,
}
