/*
 * Makes new vertical ScrollBars for the quick gui through its one shared Instance.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A vertical scroll bar.
	/// </summary>
	public sealed class VerticalScrollBarType : IQuickWidgetType<ScrollBar>
	{
		public static readonly VerticalScrollBarType Instance = new VerticalScrollBarType();

		private VerticalScrollBarType()
		{
		}

		public ScrollBar Create()
		{
			// Copies its settings from ScrollBar.DefaultVertical.
			return new ScrollBar(ScrollBar.Direction.Vertical);
		}
	}
}
