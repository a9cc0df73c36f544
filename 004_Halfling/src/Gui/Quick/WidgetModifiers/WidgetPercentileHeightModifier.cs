namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's height in percent of its parent's.
	/// </summary>
	public sealed record WidgetPercentileHeightModifier(float PercentileHeight) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileHeight = PercentileHeight;
		}
	}
}
