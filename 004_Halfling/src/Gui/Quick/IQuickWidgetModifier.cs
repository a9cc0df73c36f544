namespace Halfling.Gui.Quick
{
	/// <summary>
	/// A setting applied once to a widget when the quick gui creates it. Modifiers are compared with
	/// Equals to decide whether last frame's widget can be reused, so implementations compare by
	/// value.
	/// </summary>
	public interface IQuickWidgetModifier
	{
		/// <summary>
		/// Applies the setting to the widget. A modifier meant for another kind of widget leaves it
		/// unchanged.
		/// </summary>
		void Modify(Widget widget);
	}
}
