namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets how often, in seconds, a held input repeats on the scroll bar.
	/// </summary>
	public sealed record ScrollBarIntervalModifier(float Interval) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Interval = Interval;
		}
	}
}
