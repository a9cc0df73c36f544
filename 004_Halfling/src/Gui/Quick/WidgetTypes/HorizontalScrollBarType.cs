/*
 * Makes new horizontal ScrollBars for the quick gui through its one shared Instance.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A horizontal scroll bar.
	/// </summary>
	public sealed class HorizontalScrollBarType : IQuickWidgetType<ScrollBar>
	{
		public static readonly HorizontalScrollBarType Instance = new HorizontalScrollBarType();

		private HorizontalScrollBarType()
		{
		}

		public ScrollBar Create()
		{
			// Copies its settings from ScrollBar.DefaultHorizontal.
			return new ScrollBar(ScrollBar.Direction.Horizontal);
		}
	}
}
