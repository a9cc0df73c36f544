namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets whether the widget's height follows its contents.
	/// </summary>
	public sealed record WidgetAutoHeightModeModifier(AutoSizeMode AutoHeightMode) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.AutoHeightMode = AutoHeightMode;
		}
	}
}
