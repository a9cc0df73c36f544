using Halfling.Geometry;
using System;

namespace Halfling.Gui.Components.Rects;

/// <summary>
/// Provides the screen-space bounds of what a component holds, which may reach past its widget.
/// </summary>
public interface IContentsBoundsProvider {

    event EventHandler<EventArgs> ContentsBoundsPotentiallyChanged;

    Rect ContentsBounds { get; }
}
