namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the scroll bar's paddle size in value units.
	/// </summary>
	public sealed record ScrollBarPaddleValueSize(float PaddleValueSize) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.RectController.PaddleValueSize = PaddleValueSize;
		}
	}
}
