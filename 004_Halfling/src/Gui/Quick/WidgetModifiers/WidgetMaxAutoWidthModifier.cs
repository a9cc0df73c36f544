namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the largest width auto-sizing gives the widget.
	/// </summary>
	public sealed record WidgetMaxAutoWidthModifier(float MaxAutoWidth) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.MaxWidth = MaxAutoWidth;
		}
	}
}
