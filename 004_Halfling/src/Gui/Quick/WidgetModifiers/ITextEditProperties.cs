using Halfling.Input;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// The settings of a text edit widget, for the text edit modifiers.
	/// </summary>
	public interface ITextEditProperties
	{
		/// <summary>
		/// Gets or sets the longest text accepted.
		/// </summary>
		int MaxTextLength { get; set; }

		/// <summary>
		/// Gets or sets which characters are accepted; null accepts all.
		/// </summary>
		CharFilter? CharFilter { get; set; }

		/// <summary>
		/// Gets or sets whether other input is blocked while the widget has focus.
		/// </summary>
		bool BlockOtherInputWhileFocused { get; set; }
	}
}
