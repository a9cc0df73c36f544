namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the scroll bar's paddle size in pixels.
	/// </summary>
	public sealed record ScrollBarPaddlePixelSize(float PaddlePixelSize) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.RectController.PaddlePixelSize = PaddlePixelSize;
		}
	}
}
