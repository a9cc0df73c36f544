namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the number format of the scroll bar's value text.
	/// </summary>
	public sealed record ScrollBarValueTextFormatModifier(string ValueTextFormat) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.ValueTextFormat = ValueTextFormat;
		}
	}
}
