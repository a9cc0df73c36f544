namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the smallest width auto-sizing gives the widget.
	/// </summary>
	public sealed record WidgetMinAutoWidthModifier(float MinAutoWidth) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.MinWidth = MinAutoWidth;
		}
	}
}
