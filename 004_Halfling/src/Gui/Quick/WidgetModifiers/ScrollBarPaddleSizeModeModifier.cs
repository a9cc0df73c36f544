namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets how the scroll bar's paddle is sized.
	/// </summary>
	public sealed record ScrollBarPaddleSizeModeModifier(PaddleSizeMode PaddleSizeMode) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.RectController.PaddleSizeMode = PaddleSizeMode;
		}
	}
}
