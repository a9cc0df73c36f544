/*
 * Each time the attached widget raises Activated, this trigger runs a callback with that widget
 * and then raises Triggered. It is subscribed only between attach and detach.
 */
using Halfling.Gui.Components.Triggers;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetActivatedTrigger : BaseWidgetTrigger
	{
		public WidgetActivatedTrigger(Action<Widget> onActivated)
		{
			if (onActivated == null)
			{
				throw new ArgumentNullException(nameof(onActivated));
			}

			_onActivated = onActivated;
		}

		/// <summary>
		/// The clone shares the callback but starts unattached, so it can be attached to a
		/// different widget.
		/// </summary>
		public override IWidgetTrigger Clone()
		{
			return new WidgetActivatedTrigger(_onActivated);
		}

		protected override void OnAttached(Widget widget)
		{
			widget.Activated += OnWidgetActivated;
		}

		protected override void OnDetached(Widget widget)
		{
			widget.Activated -= OnWidgetActivated;
		}

		private void OnWidgetActivated(object sender, EventArgs e)
		{
			// The base class sets Widget before OnAttached subscribes, so here it is the widget
			// that raised the event.
			_onActivated.Invoke(Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
