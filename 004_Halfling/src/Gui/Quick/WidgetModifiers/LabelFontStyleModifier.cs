using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's font style.
	/// </summary>
	public sealed record LabelFontStyleModifier(FontStyle FontStyle) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontStyle = FontStyle;
		}
	}
}
