using Halfling.Graphics;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's text color.
	/// </summary>
	public sealed record LabelColorModifier(Color Color) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.Color = Color;
		}
	}
}
