namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's right side.
	/// </summary>
	public sealed record WidgetRightModifier(float Right) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Right = Right;
		}
	}
}
