namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's left side in percent of its parent's width.
	/// </summary>
	public sealed record WidgetPercentileLeftModifier(float PercentileLeft) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileLeft = PercentileLeft;
		}
	}
}
