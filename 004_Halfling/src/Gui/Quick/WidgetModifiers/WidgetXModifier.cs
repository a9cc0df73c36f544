namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's x position.
	/// </summary>
	public sealed record WidgetXModifier(float X) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.X = X;
		}
	}
}
