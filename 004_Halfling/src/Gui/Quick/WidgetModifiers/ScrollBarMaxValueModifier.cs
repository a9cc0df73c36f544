namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the scroll bar's maximum value.
	/// </summary>
	public sealed record ScrollBarMaxValueModifier(float MaxValue) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.MaxValue = MaxValue;
		}
	}
}
