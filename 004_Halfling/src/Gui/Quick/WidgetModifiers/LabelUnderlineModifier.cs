using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns the label's underline on or off.
	/// </summary>
	public sealed record LabelUnderlineModifier(bool Underline) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontStyle = Underline ? widget.TextRenderer.FontStyle | FontStyle.Underline : widget.TextRenderer.FontStyle & ~FontStyle.Underline;
		}
	}
}
