/*
 * Remembers which widget a trigger is attached to and passes attach and detach through to
 * overridable hooks.
 */
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers
{
	public abstract partial class BaseWidgetTrigger : IWidgetTrigger
	{
		void IWidgetTrigger.OnAttached(Widget widget)
		{
			Widget = widget;
			OnAttached(widget);
		}

		void IWidgetTrigger.OnDetached(Widget widget)
		{
			OnDetached(widget);
			// This is cleared only after the hook runs, so a subclass can still read Widget while
			// it unsubscribes.
			Widget = null;
		}

		protected virtual void OnAttached(Widget widget)
		{ }

		protected virtual void OnDetached(Widget widget)
		{ }
	}
}
