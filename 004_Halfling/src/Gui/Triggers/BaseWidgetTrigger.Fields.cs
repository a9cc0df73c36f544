using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers
{
	/// <summary>
	/// The base of the widget triggers: keeps the widget the trigger is attached to.
	/// </summary>
	public abstract partial class BaseWidgetTrigger
	{
		/// <summary>
		/// Gets the widget the trigger is attached to, or null while detached.
		/// </summary>
		public Widget Widget { get; private set; }

		/// <summary>
		/// Gets a copy of the trigger, with the same reaction and no widget.
		/// </summary>
		public abstract IWidgetTrigger Clone();
	}
}
