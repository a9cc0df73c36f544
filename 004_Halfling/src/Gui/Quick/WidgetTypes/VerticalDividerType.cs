namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A vertical line between widgets: two units wide, stretched along.
	/// </summary>
	public sealed class VerticalDividerType : IQuickWidgetType<StaticWidget>
	{
		public static readonly VerticalDividerType Instance = new VerticalDividerType();

		private VerticalDividerType()
		{
		}

		public StaticWidget Create()
		{
			var divider = new StaticWidget();
			divider.AutoSize.AutoWidthMode = AutoSizeMode.Disable;
			divider.Width = 2;
			return divider;
		}
	}
}
