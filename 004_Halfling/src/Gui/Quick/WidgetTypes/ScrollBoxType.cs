namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A scroll box that holds the widgets declared inside a scroll region.
	/// </summary>
	public sealed class ScrollBoxType : IQuickWidgetType<ScrollBox>
	{
		public static readonly ScrollBoxType Instance = new ScrollBoxType();

		private ScrollBoxType()
		{
		}

		public ScrollBox Create()
		{
			return new ScrollBox();
		}
	}
}
