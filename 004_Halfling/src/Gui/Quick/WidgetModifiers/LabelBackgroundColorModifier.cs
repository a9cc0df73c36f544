using Halfling.Graphics;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the color drawn behind the label's text.
	/// </summary>
	public sealed record LabelBackgroundColorModifier(Color BackgroundColor) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.BackgroundColor = BackgroundColor;
		}
	}
}
