namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the scroll bar's minimum value.
	/// </summary>
	public sealed record ScrollBarMinValueModifier(float MinValue) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.MinValue = MinValue;
		}
	}
}
