namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's bottom side.
	/// </summary>
	public sealed record WidgetBottomModifier(float Bottom) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Bottom = Bottom;
		}
	}
}
