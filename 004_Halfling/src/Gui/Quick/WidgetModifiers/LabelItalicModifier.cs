using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns the label's italic style on or off.
	/// </summary>
	public sealed record LabelItalicModifier(bool Italic) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontStyle = Italic ? widget.TextRenderer.FontStyle | FontStyle.Italic : widget.TextRenderer.FontStyle & ~FontStyle.Italic;
		}
	}
}
