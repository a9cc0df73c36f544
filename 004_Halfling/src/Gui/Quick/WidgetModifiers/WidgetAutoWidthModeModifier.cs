namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets whether the widget's width follows its contents.
	/// </summary>
	public sealed record WidgetAutoWidthModeModifier(AutoSizeMode AutoWidthMode) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.AutoWidthMode = AutoWidthMode;
		}
	}
}
