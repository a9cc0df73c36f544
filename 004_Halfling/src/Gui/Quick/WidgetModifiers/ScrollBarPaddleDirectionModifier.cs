namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets which way the scroll bar's paddle grows.
	/// </summary>
	public sealed record ScrollBarPaddleDirectionModifier(PaddleDirection PaddleDirection) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.RectController.PaddleDirection = PaddleDirection;
		}
	}
}
