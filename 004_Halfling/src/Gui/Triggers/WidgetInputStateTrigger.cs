/*
 * This trigger watches an input state provider and fires when the state first enters any of the
 * given flags. The transition must come from a state that shares a bit with a second flag set.
 * Only then does it call the callback with the widget and the new state, and then raise Triggered.
 * The provider is looked up when the trigger is attached and kept until detach.
 */
using Halfling.Events;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Triggers;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetInputStateTrigger : BaseWidgetTrigger
	{
		/// <summary>
		/// The default fromInputStateFlags is InputState.All, which accepts almost any prior state.
		/// The check still needs the old state to have at least one bit set.
		/// </summary>
		public WidgetInputStateTrigger(
			Func<Widget, IInputStateProvider> getInputStateProvider,
			InputState inputStateFlags, Action<Widget, InputState> onEnteredInputState,
			InputState fromInputStateFlags = InputState.All)
		{
			if (getInputStateProvider == null)
			{
				throw new ArgumentNullException(nameof(getInputStateProvider));
			}

			if (onEnteredInputState == null)
			{
				throw new ArgumentNullException(nameof(onEnteredInputState));
			}

			_getInputStateProvider = getInputStateProvider;
			_onEnteredInputState = onEnteredInputState;
			_inputStateFlags = inputStateFlags;
			_fromInputStateFlags = fromInputStateFlags;
		}

		public static WidgetInputStateTrigger ForDynamicWidget(
			InputState inputStateFlags, Action<DynamicWidget, InputState> onEnteredInputState,
			InputState fromInputStateFlags = InputState.All)
		{
			if (onEnteredInputState == null)
			{
				throw new ArgumentNullException(nameof(onEnteredInputState));
			}

			// The casts restrict this trigger to DynamicWidget, whose InputStateController serves
			// as the provider.
			return new WidgetInputStateTrigger(
				w => ((DynamicWidget)w).InputStateController,
				inputStateFlags,
				(w, i) => onEnteredInputState((DynamicWidget)w, i),
				fromInputStateFlags);
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetInputStateTrigger(
				_getInputStateProvider, _inputStateFlags, _onEnteredInputState, _fromInputStateFlags);
		}

		protected override void OnAttached(Widget widget)
		{
			_inputStateProvider = _getInputStateProvider(widget);
			_inputStateProvider.InputStateChanged += OnWidgetInputStateChanged;
		}

		protected override void OnDetached(Widget widget)
		{
			_inputStateProvider.InputStateChanged -= OnWidgetInputStateChanged;
			_inputStateProvider = null;
		}

		private void OnWidgetInputStateChanged(object sender, ValueChangedEventArgs<InputState> e)
		{
			// The trigger fires only on entry: the new state overlaps the flags, the old state did
			// not, and the old state overlaps the from-flags. For example, with flags covering bit
			// B, a change from A to B fires, but a change from A|B to B does not, because the old
			// state already had B.
			if ((e.NewValue & _inputStateFlags) != 0 &&
				(e.OldValue & _inputStateFlags) == 0 &&
				(e.OldValue & _fromInputStateFlags) != 0)
			{
				_onEnteredInputState.Invoke(Widget, e.NewValue);
				Triggered?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
