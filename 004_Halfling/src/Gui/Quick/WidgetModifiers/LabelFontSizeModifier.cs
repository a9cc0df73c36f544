namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's font size.
	/// </summary>
	public sealed record LabelFontSizeModifier(int FontSize) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.FontSize = FontSize;
		}
	}
}
