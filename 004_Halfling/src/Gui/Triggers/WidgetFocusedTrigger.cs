/*
 * When a widget's focus state provider raises Focused, this trigger runs a callback with the
 * widget and then raises Triggered. The provider is looked up through a delegate when the trigger
 * is attached. It is held until detach so the handler is removed from that same provider.
 * Factories supply the lookup for DropList and TextEditField, which expose FocusController.
 */
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Focus;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetFocusedTrigger : BaseWidgetTrigger
	{
		public WidgetFocusedTrigger(Func<Widget, IFocusStateProvider> getFocusStateProvider, Action<Widget> onFocused)
		{
			if (getFocusStateProvider == null)
			{
				throw new ArgumentNullException(nameof(getFocusStateProvider));
			}

			if (onFocused == null)
			{
				throw new ArgumentNullException(nameof(onFocused));
			}

			_getFocusStateProvider = getFocusStateProvider;
			_onFocused = onFocused;
		}

		public static WidgetFocusedTrigger ForDropList(Action<DropList> onFocused)
		{
			if (onFocused == null)
			{
				throw new ArgumentNullException(nameof(onFocused));
			}

			// The casts bind this trigger to DropList; attaching it to another widget type throws
			// InvalidCastException.
			return new WidgetFocusedTrigger(w => ((DropList)w).FocusController, w => onFocused((DropList)w));
		}

		public static WidgetFocusedTrigger ForTextEditBox(Action<TextEditField> onFocused)
		{
			if (onFocused == null)
			{
				throw new ArgumentNullException(nameof(onFocused));
			}

			// This works as ForDropList does, except that both lambdas cast to TextEditField.
			return new WidgetFocusedTrigger(w => ((TextEditField)w).FocusController, w => onFocused((TextEditField)w));
		}

		public override IWidgetTrigger Clone()
		{
			// The clone reuses the delegates but is detached, with no stored provider.
			return new WidgetFocusedTrigger(_getFocusStateProvider, _onFocused);
		}

		protected override void OnAttached(Widget widget)
		{
			// The lookup happens once per attach; a provider replaced later is not tracked.
			_focusStateProvider = _getFocusStateProvider(widget);
			_focusStateProvider.Focused += OnWidgetFocused;
		}

		protected override void OnDetached(Widget widget)
		{
			// This unsubscribes from the provider stored at attach and then releases it.
			_focusStateProvider.Focused -= OnWidgetFocused;
			_focusStateProvider = null;
		}

		private void OnWidgetFocused(object sender, EventArgs e)
		{
			_onFocused.Invoke(Widget);
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
