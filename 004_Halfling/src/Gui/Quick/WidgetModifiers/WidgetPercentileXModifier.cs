namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's x position in percent of its parent's width.
	/// </summary>
	public sealed record WidgetPercentileXModifier(float PercentileX) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileX = PercentileX;
		}
	}
}
