namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space auto-sizing adds to the width of the widget's contents.
	/// </summary>
	public sealed record WidgetAutoWidthPaddingModifier(float WidthPadding) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.WidthPadding = WidthPadding;
		}
	}
}
