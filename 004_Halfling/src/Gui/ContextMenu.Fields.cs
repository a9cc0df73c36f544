using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Rects;

namespace Halfling.Gui;

public partial class ContextMenu
{
	private static ContextMenu? p_default;

	/// <summary>The rect the menu is shown next to; ShowNear moves it.</summary>
	private readonly SimpleRectProvider _sourceRectProvider;

	/// <summary>Places the menu next to the source rect.</summary>
	public WidgetRelativeRectController RectController { get; }

	/// <summary>The menu shows while it holds this focus.</summary>
	public WidgetMenuFocusController FocusController { get; }

	/// <summary>Plays the open and close sounds.</summary>
	public WidgetActiveStateAudio ActiveStateAudio { get; }
}
