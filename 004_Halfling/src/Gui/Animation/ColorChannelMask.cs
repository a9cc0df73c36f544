using System;

namespace Halfling.Gui.Animation;

/// <summary>
/// Which channels of a color an influencer animates.
/// </summary>
[Flags]
public enum ColorChannelMask {
    None = 0,
    R = 1 << 0,
    G = 1 << 1,
    B = 1 << 2,
    A = 1 << 3,
    RGB = R | G | B,
    All = R | G | B | A,
    /// <summary>Every channel: the same as All.</summary>
    RGBA = R | G | B | A,
    /// <summary>Every channel, alpha included: the same as All.</summary>
    RGBAlpha = R | G | B | A,
}
