namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the largest height auto-sizing gives the widget.
	/// </summary>
	public sealed record WidgetMaxAutoHeightModifier(float MaxAutoHeight) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.MaxHeight = MaxAutoHeight;
		}
	}
}
