namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A layout box that holds the widgets declared inside a layout region.
	/// </summary>
	public sealed class LayoutBoxType : IQuickWidgetType<LayoutBox>
	{
		public static readonly LayoutBoxType Instance = new LayoutBoxType();

		private LayoutBoxType()
		{
		}

		public LayoutBox Create()
		{
			return new LayoutBox();
		}
	}
}
