namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's bottom side in percent of its parent's height.
	/// </summary>
	public sealed record WidgetPercentileBottomModifier(float PercentileBottom) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileBottom = PercentileBottom;
		}
	}
}
