namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets how far one step moves the scroll bar's value.
	/// </summary>
	public sealed record ScrollBarIncrementAmountModifier(float IncrementAmount) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.IncrementAmount = IncrementAmount;
		}
	}
}
