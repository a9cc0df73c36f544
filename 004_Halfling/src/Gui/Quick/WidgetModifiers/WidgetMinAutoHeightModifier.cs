namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the smallest height auto-sizing gives the widget.
	/// </summary>
	public sealed record WidgetMinAutoHeightModifier(float MinAutoHeight) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.MinHeight = MinAutoHeight;
		}
	}
}
