namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's tooltip text.
	/// </summary>
	public sealed record WidgetToolTipTextModifier(string ToolTip) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.ToolTips.Text = ToolTip;
		}
	}
}
