namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's left side.
	/// </summary>
	public sealed record WidgetLeftModifier(float Left) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Left = Left;
		}
	}
}
