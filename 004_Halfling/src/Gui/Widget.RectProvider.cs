using Halfling.Gui.Components.Rects;

namespace Halfling.Gui;

/// <summary>
/// A widget is a rect provider of its screen rect, so components can place things against a
/// whole widget (tool-tips, drop targets, scene viewports).
/// </summary>
public partial class Widget : IRectProvider {
}
