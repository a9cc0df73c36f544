namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A horizontal slider: a scroll bar without its step buttons.
	/// </summary>
	public sealed class HorizontalSliderType : IQuickWidgetType<ScrollBar>
	{
		public static readonly HorizontalSliderType Instance = new HorizontalSliderType();

		private HorizontalSliderType()
		{
		}

		public ScrollBar Create()
		{
			var slider = new ScrollBar(ScrollBar.Direction.Horizontal);
			slider.DecrementButton.SelfActive = false;
			slider.IncrementButton.SelfActive = false;
			return slider;
		}
	}
}
