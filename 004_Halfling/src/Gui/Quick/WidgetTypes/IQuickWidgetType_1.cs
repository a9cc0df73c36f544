namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// Creates the widgets of one kind for the quick gui. Widget types are compared by reference,
	/// so each kind has one shared instance.
	/// </summary>
	public interface IQuickWidgetType<out TWidget> where TWidget : Widget
	{
		/// <summary>
		/// Creates a new widget of this kind.
		/// </summary>
		TWidget Create();
	}
}
