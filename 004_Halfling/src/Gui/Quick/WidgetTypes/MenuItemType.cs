namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// An item of a menu.
	/// </summary>
	public sealed class MenuItemType : IQuickWidgetType<MenuItem>
	{
		public static readonly MenuItemType Instance = new MenuItemType();

		private MenuItemType()
		{
		}

		public MenuItem Create()
		{
			return new MenuItem();
		}
	}
}
