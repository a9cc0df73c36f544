using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns the label's bold style on or off.
	/// </summary>
	public sealed record LabelBoldModifier(bool Bold) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontStyle = Bold ? widget.TextRenderer.FontStyle | FontStyle.Bold : widget.TextRenderer.FontStyle & ~FontStyle.Bold;
		}
	}
}
