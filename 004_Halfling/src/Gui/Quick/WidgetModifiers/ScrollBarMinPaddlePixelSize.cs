namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the smallest size of the scroll bar's paddle, in pixels.
	/// </summary>
	public sealed record ScrollBarMinPaddlePixelSize(float MinPaddlePixelSize) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.RectController.MinPaddlePixelSize = MinPaddlePixelSize;
		}
	}
}
