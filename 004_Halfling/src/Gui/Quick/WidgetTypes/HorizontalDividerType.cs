namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A horizontal line between widgets: stretched across, two units high.
	/// </summary>
	public sealed class HorizontalDividerType : IQuickWidgetType<StaticWidget>
	{
		public static readonly HorizontalDividerType Instance = new HorizontalDividerType();

		private HorizontalDividerType()
		{
		}

		public StaticWidget Create()
		{
			var divider = new StaticWidget();
			divider.AutoSize.AutoHeightMode = AutoSizeMode.Disable;
			divider.Height = 2;
			return divider;
		}
	}
}
