namespace Halfling.Gui.Quick
{
	/// <summary>
	/// A modifier for widgets of type <typeparamref name="TWidget"/>. Contravariant, so a modifier of
	/// any Widget can be given to the declaration of a Label, a Button...
	/// </summary>
	public interface IQuickWidgetModifier<in TWidget> : IQuickWidgetModifier
	{
		/// <summary>
		/// Applies the setting to the widget.
		/// </summary>
		void Modify(TWidget widget);
	}
}
