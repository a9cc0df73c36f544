using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's font.
	/// </summary>
	public sealed record LabelFontModifier(Font Font) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.Font = Font;
		}
	}
}
