namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Enables or disables input on the widget (and so on its children).
	/// </summary>
	public sealed record WidgetInputEnabledModifier(bool InputEnabled) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.SelfInputActive = InputEnabled;
		}
	}
}
