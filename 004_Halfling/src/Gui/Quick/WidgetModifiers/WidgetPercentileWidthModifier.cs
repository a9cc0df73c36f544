namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's width in percent of its parent's.
	/// </summary>
	public sealed record WidgetPercentileWidthModifier(float PercentileWidth) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileWidth = PercentileWidth;
		}
	}
}
