/*
 * When a widget's click controller raises Clicked, this trigger runs a callback with the widget
 * and then raises Triggered. The controller is looked up through a delegate at attach time. It is
 * stored so that detach unsubscribes from that same instance.
 */
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetClickedTrigger : BaseWidgetTrigger
	{
		public WidgetClickedTrigger(Func<Widget, WidgetClickController> getClickController, Action<Widget> onClicked)
		{
			if (getClickController == null)
			{
				throw new ArgumentNullException(nameof(getClickController));
			}

			if (onClicked == null)
			{
				throw new ArgumentNullException(nameof(onClicked));
			}

			_getClickController = getClickController;
			_onClicked = onClicked;
		}

		public static WidgetClickedTrigger ForButton(Action<Button> onClicked)
		{
			if (onClicked == null)
			{
				throw new ArgumentNullException(nameof(onClicked));
			}

			// Both lambdas cast to Button, so attaching to any other widget throws
			// InvalidCastException inside the controller lookup.
			return new WidgetClickedTrigger(w => ((Button)w).ClickController, w => onClicked((Button)w));
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetClickedTrigger(_getClickController, _onClicked);
		}

		protected override void OnAttached(Widget widget)
		{
			_clickController = _getClickController(widget);
			_clickController.Clicked += OnButtonClicked;
		}

		protected override void OnDetached(Widget widget)
		{
			// This unsubscribes from the controller captured at attach rather than looking it up
			// again, then drops the reference.
			_clickController.Clicked -= OnButtonClicked;
			_clickController = null;
		}

		private void OnButtonClicked(object sender, EventArgs e)
		{
			_onClicked.Invoke(Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
