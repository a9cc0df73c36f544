/*
 * When a widget's focus state provider raises Defocused, this trigger runs a callback with the
 * widget and then raises Triggered. The provider comes from a delegate called at attach time. It
 * is stored until detach so the handler is removed from the same object. The static factories
 * build the delegate pair for DropList and TextEditField, which expose the provider as
 * FocusController.
 */
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Focus;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDefocusedTrigger : BaseWidgetTrigger
	{
		public WidgetDefocusedTrigger(Func<Widget, IFocusStateProvider> getFocusStateProvider, Action<Widget> onDefocused)
		{
			if (getFocusStateProvider == null)
			{
				throw new ArgumentNullException(nameof(getFocusStateProvider));
			}

			if (onDefocused == null)
			{
				throw new ArgumentNullException(nameof(onDefocused));
			}

			_getFocusStateProvider = getFocusStateProvider;
			_onDefocused = onDefocused;
		}

		public static WidgetDefocusedTrigger ForDropList(Action<DropList> onDefocused)
		{
			if (onDefocused == null)
			{
				throw new ArgumentNullException(nameof(onDefocused));
			}

			// The casts make this trigger usable only on a DropList; on another widget, attaching
			// throws InvalidCastException.
			return new WidgetDefocusedTrigger(w => ((DropList)w).FocusController, w => onDefocused((DropList)w));
		}

		public static WidgetDefocusedTrigger ForTextEditBox(Action<TextEditField> onDefocused)
		{
			if (onDefocused == null)
			{
				throw new ArgumentNullException(nameof(onDefocused));
			}

			// This is the same as ForDropList, except that both the provider lookup and the
			// callback cast to TextEditField.
			return new WidgetDefocusedTrigger(w => ((TextEditField)w).FocusController, w => onDefocused((TextEditField)w));
		}

		public override IWidgetTrigger Clone()
		{
			// The clone reuses both delegates and holds no provider until it is attached.
			return new WidgetDefocusedTrigger(_getFocusStateProvider, _onDefocused);
		}

		protected override void OnAttached(Widget widget)
		{
			// The lookup runs once per attach, so a provider the widget swaps in later is not
			// followed until the trigger is reattached.
			_focusStateProvider = _getFocusStateProvider(widget);
			_focusStateProvider.Defocused += OnWidgetDefocused;
		}

		protected override void OnDetached(Widget widget)
		{
			// This unsubscribes from the provider captured at attach, not from a fresh lookup.
			_focusStateProvider.Defocused -= OnWidgetDefocused;
			_focusStateProvider = null;
		}

		private void OnWidgetDefocused(object sender, EventArgs e)
		{
			_onDefocused.Invoke(Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
