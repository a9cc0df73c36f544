using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Provides the size its content would like, in UI screen units. The values are worked out on read;
/// the events only tell that they may have changed.
/// </summary>
public interface IDesiredSizeProvider {

    event EventHandler<EventArgs> DesiredScreenWidthPotentiallyChanged;
    event EventHandler<EventArgs> DesiredScreenHeightPotentiallyChanged;

    float DesiredScreenWidth { get; }
    float DesiredScreenHeight { get; }
}
