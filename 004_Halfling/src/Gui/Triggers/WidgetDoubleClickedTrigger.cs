/*
 * When a widget's click controller raises DoubleClicked, this trigger runs a callback with the
 * widget and then raises Triggered. A delegate chooses the controller at attach time. It is kept
 * until detach so unsubscription targets the same instance.
 */
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDoubleClickedTrigger : BaseWidgetTrigger
	{
		public WidgetDoubleClickedTrigger(Func<Widget, WidgetClickController> getClickController, Action<Widget> onDoubleClicked)
		{
			if (getClickController == null)
			{
				throw new ArgumentNullException(nameof(getClickController));
			}

			if (onDoubleClicked == null)
			{
				throw new ArgumentNullException(nameof(onDoubleClicked));
			}

			_getClickController = getClickController;
			_onDoubleClicked = onDoubleClicked;
		}

		public static WidgetDoubleClickedTrigger ForButton(Action<Button> onDoubleClicked)
		{
			if (onDoubleClicked == null)
			{
				throw new ArgumentNullException(nameof(onDoubleClicked));
			}

			// The casts make this trigger Button-only; attaching it to a non-Button throws
			// InvalidCastException during the controller lookup.
			return new WidgetDoubleClickedTrigger(w => ((Button)w).ClickController, w => onDoubleClicked((Button)w));
		}

		public override IWidgetTrigger Clone()
		{
			// The clone shares both delegates and holds no controller until it is attached.
			return new WidgetDoubleClickedTrigger(_getClickController, _onDoubleClicked);
		}

		protected override void OnAttached(Widget widget)
		{
			_clickController = _getClickController(widget);
			// Only DoubleClicked is handled, so single clicks on the same controller do not reach
			// this trigger.
			_clickController.DoubleClicked += OnButtonDoubleClicked;
		}

		protected override void OnDetached(Widget widget)
		{
			// This unsubscribes from the controller captured at attach rather than looking it up
			// again.
			_clickController.DoubleClicked -= OnButtonDoubleClicked;
			_clickController = null;
		}

		private void OnButtonDoubleClicked(object sender, EventArgs e)
		{
			_onDoubleClicked.Invoke(Widget);
			// The callback runs first, then Triggered is raised for anyone who watches the trigger
			// itself.
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
