namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space between the label's edges and its text.
	/// </summary>
	public sealed record LabelPaddingModifier(Borders Padding) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.Padding = Padding;
		}
	}
}
