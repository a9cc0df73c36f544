namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's right side in percent of its parent's width.
	/// </summary>
	public sealed record WidgetPercentileRightModifier(float PercentileRight) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileRight = PercentileRight;
		}
	}
}
