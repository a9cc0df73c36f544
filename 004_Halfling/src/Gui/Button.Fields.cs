/*
 * Holds a button's state: a shared default instance, its text or text provider, and one text
 * renderer for each visual state. It also holds the controller that turns presses into Clicked and
 * DoubleClicked, and the component that plays a sound on each click.
 */
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Text;

namespace Halfling.Gui;

public partial class Button
{
	private static Button? p_default;

	private string p_text;
	private ITextProvider? p_textProvider;

	public WidgetTextRenderer StateNormalTextRenderer { get; }
	public WidgetTextRenderer StateHighlightedTextRenderer { get; }
	public WidgetTextRenderer StatePressedTextRenderer { get; }
	public WidgetTextRenderer StateDisabledTextRenderer { get; }

	/// <summary>Turns completed presses into Clicked and DoubleClicked.</summary>
	public WidgetClickController ClickController { get; }

	/// <summary>Plays a sound on each click.</summary>
	public WidgetTriggeredAudio ClickAudio { get; }
}
