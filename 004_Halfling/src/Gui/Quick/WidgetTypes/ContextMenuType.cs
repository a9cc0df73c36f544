namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A context menu. It has no parent in the declared tree; it is shown by the widget its reference is given to.
	/// Not sealed, so the quick gui can compare any widget type with the shared instance.
	/// </summary>
	public class ContextMenuType : IQuickWidgetType<ContextMenu>
	{
		public static readonly ContextMenuType Instance = new ContextMenuType();

		private ContextMenuType()
		{
		}

		public ContextMenu Create()
		{
			return new ContextMenu();
		}
	}
}
