namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A category of a menu bar: a button that drops down a menu of its items.
	/// </summary>
	public sealed class MenuCategoryType : IQuickWidgetType<DropButton>
	{
		public static readonly MenuCategoryType Instance = new MenuCategoryType();

		private MenuCategoryType()
		{
		}

		public DropButton Create()
		{
			var button = new DropButton();
			button.AutoSize.AutoWidthMode = AutoSizeMode.Enable;
			// As a MenuCategory's menu: shown and placed by the button alone, not also by its own
			// focus and rect controller (two placements would move it back and forth without
			// end), and as wide as its items.
			var menu = new ContextMenu();
			menu.ComponentToggles.Remove(menu);
			menu.Components.Remove(menu.RectController);
			button.DropTargetController.DropTarget = menu;
			button.TargetRectController.MatchWidth = false;
			return button;
		}
	}
}
