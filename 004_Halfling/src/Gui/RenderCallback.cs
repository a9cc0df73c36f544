using Halfling.Geometry;
using Halfling.Graphics;

namespace Halfling.Gui;

/// <summary>
/// Draws for a <see cref="WidgetDelegatedRenderer"/>: <paramref name="uiScreenRect"/> is its rect
/// in UI units, <paramref name="pixelRect"/> the same rect in pixels, and the colors drawn are to
/// be multiplied by <paramref name="colorScale"/>.
/// </summary>
public delegate void RenderCallback(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale);
