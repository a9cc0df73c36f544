namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's y position in percent of its parent's height.
	/// </summary>
	public sealed record WidgetPercentileYModifier(float PercentileY) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileY = PercentileY;
		}
	}
}
