namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's top side in percent of its parent's height.
	/// </summary>
	public sealed record WidgetPercentileTopModifier(float PercentileTop) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileTop = PercentileTop;
		}
	}
}
