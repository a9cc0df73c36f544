using Halfling.Gui.Quick;

namespace Halfling.Gui;

/// <summary>
/// Declares immediate-mode widgets through the QuickGui each time a QuickWidgetManager runs it.
/// </summary>
public delegate void QuickGuiCallback(QuickGui gui);
