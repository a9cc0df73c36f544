namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's width.
	/// </summary>
	public sealed record WidgetWidthModifier(float Width) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Width = Width;
		}
	}
}
