/*
 * Each time the attached widget raises Deactivated, this trigger runs a callback with that widget
 * and then raises Triggered. It is subscribed only between attach and detach.
 */
using Halfling.Gui.Components.Triggers;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDeactivatedTrigger : BaseWidgetTrigger
	{
		public WidgetDeactivatedTrigger(Action<Widget> onDeactivated)
		{
			if (onDeactivated == null)
			{
				throw new ArgumentNullException(nameof(onDeactivated));
			}

			_onDeactivated = onDeactivated;
		}

		/// <summary>
		/// The clone shares the callback but starts unattached, ready for another widget.
		/// </summary>
		public override IWidgetTrigger Clone()
		{
			return new WidgetDeactivatedTrigger(_onDeactivated);
		}

		protected override void OnAttached(Widget widget)
		{
			widget.Deactivated += OnWidgetDeactivated;
		}

		protected override void OnDetached(Widget widget)
		{
			widget.Deactivated -= OnWidgetDeactivated;
		}

		private void OnWidgetDeactivated(object sender, EventArgs e)
		{
			// Widget is set before the subscription exists, so here it is the widget that was
			// deactivated.
			_onDeactivated.Invoke(Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
