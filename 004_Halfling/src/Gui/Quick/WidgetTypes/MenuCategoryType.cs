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
			button.DropTargetController.DropTarget = new ContextMenu();
			return button;
		}
	}
}
