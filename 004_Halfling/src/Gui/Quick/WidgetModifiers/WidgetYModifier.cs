namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's y position.
	/// </summary>
	public sealed record WidgetYModifier(float Y) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Y = Y;
		}
	}
}
