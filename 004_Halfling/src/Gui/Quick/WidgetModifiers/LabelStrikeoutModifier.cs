using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns the label's strike-through on or off.
	/// </summary>
	public sealed record LabelStrikeoutModifier(bool Strikeout) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontStyle = Strikeout ? widget.TextRenderer.FontStyle | FontStyle.Strikethrough : widget.TextRenderer.FontStyle & ~FontStyle.Strikethrough;
		}
	}
}
