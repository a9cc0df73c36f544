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
}
