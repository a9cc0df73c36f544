namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A line between the items of a menu.
	/// </summary>
	public sealed class MenuSeparatorType : IQuickWidgetType<MenuSeparator>
	{
		public static readonly MenuSeparatorType Instance = new MenuSeparatorType();

		private MenuSeparatorType()
		{
		}

		public MenuSeparator Create()
		{
			return new MenuSeparator();
		}
	}
}
