namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's height.
	/// </summary>
	public sealed record WidgetHeightModifier(float Height) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Height = Height;
		}
	}
}
