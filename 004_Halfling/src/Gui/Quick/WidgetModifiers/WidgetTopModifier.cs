namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's top side.
	/// </summary>
	public sealed record WidgetTopModifier(float Top) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Top = Top;
		}
	}
}
