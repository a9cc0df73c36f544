using Halfling.Gui.Quick.Components;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// A window whose contents are declared by a quick gui callback, each frame.
	/// </summary>
	public class QuickWindowBox : WindowBox
	{
		/// <summary>
		/// Gets the component that runs the callbacks and keeps the declared widgets. More callbacks
		/// can be added to its Callback; they run in the order they were added.
		/// </summary>
		public QuickWidgetManager QuickWidgetManager { get; }

		/// <summary>
		/// Creates the window; <paramref name="callback"/> (may be null) declares its contents.
		/// </summary>
		public QuickWindowBox(QuickGuiCallback callback)
			: base(WindowBox.Default)
		{
			QuickWidgetManager = new QuickWidgetManager(callback, this);
			Components.Add(QuickWidgetManager);
		}

		/// <summary>
		/// Creates the window with no callback yet.
		/// </summary>
		public QuickWindowBox()
			: this(null)
		{
		}
	}
}
