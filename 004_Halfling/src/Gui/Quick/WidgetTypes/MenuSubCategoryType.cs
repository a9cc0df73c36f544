namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// An item of a menu that opens a sub menu.
	/// </summary>
	public sealed class MenuSubCategoryType : IQuickWidgetType<MenuSubCategory>
	{
		public static readonly MenuSubCategoryType Instance = new MenuSubCategoryType();

		private MenuSubCategoryType()
		{
		}

		public MenuSubCategory Create()
		{
			return new MenuSubCategory();
		}
	}
}
