namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space auto-sizing adds to the height of the widget's contents.
	/// </summary>
	public sealed record WidgetAutoHeightPaddingModifier(float HeightPadding) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.HeightPadding = HeightPadding;
		}
	}
}
