namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's debug name.
	/// </summary>
	public sealed record WidgetNameModifier(string Name) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Name = Name;
		}
	}
}
