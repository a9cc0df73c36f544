/*
 * When a widget's selection state provider raises Deselected, this trigger runs a callback with
 * the widget and then raises Triggered. A delegate supplies the provider at attach time. The
 * provider is kept in a field until detach so the handler is removed from the same object. Three
 * factories cover SelectableButton, ToggleButton and ListItem, and each reads that widget's
 * SelectionController.
 */
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Selection;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDeselectedTrigger : BaseWidgetTrigger
	{
		public WidgetDeselectedTrigger(
			Func<Widget, ISelectionStateProvider> getSelectionStateProvider, Action<Widget> onDeselected)
		{
			if (getSelectionStateProvider == null)
			{
				throw new ArgumentNullException(nameof(getSelectionStateProvider));
			}

			if (onDeselected == null)
			{
				throw new ArgumentNullException(nameof(onDeselected));
			}

			_getSelectionStateProvider = getSelectionStateProvider;
			_onDeselected = onDeselected;
		}

		public static WidgetDeselectedTrigger ForSelectableButton(Action<SelectableButton> onDeselected)
		{
			if (onDeselected == null)
			{
				throw new ArgumentNullException(nameof(onDeselected));
			}

			// Both lambdas cast to SelectableButton, so attaching the trigger to any other widget
			// type throws InvalidCastException.
			return new WidgetDeselectedTrigger(
				w => ((SelectableButton)w).SelectionController, w => onDeselected((SelectableButton)w));
		}

		/// <summary>
		/// Despite the method name, the casts target ToggleButton, so the attached widget must be a
		/// ToggleButton.
		/// </summary>
		public static WidgetDeselectedTrigger ForCheckButton(Action<ToggleButton> onDeselected)
		{
			if (onDeselected == null)
			{
				throw new ArgumentNullException(nameof(onDeselected));
			}

			return new WidgetDeselectedTrigger(
				w => ((ToggleButton)w).SelectionController, w => onDeselected((ToggleButton)w));
		}

		public static WidgetDeselectedTrigger ForListItem(Action<ListItem> onDeselected)
		{
			if (onDeselected == null)
			{
				throw new ArgumentNullException(nameof(onDeselected));
			}

			// This builds the same pairing for ListItem; the attached widget must be a ListItem or
			// the cast fails.
			return new WidgetDeselectedTrigger(
				w => ((ListItem)w).SelectionController, w => onDeselected((ListItem)w));
		}

		public override IWidgetTrigger Clone()
		{
			// The clone shares the delegates but starts unattached with no provider.
			return new WidgetDeselectedTrigger(_getSelectionStateProvider, _onDeselected);
		}

		protected override void OnAttached(Widget widget)
		{
			// The provider is resolved once here; later changes to the widget's
			// SelectionController are not seen until the trigger is reattached.
			_selectionStateProvider = _getSelectionStateProvider(widget);
			_selectionStateProvider.Deselected += OnWidgetDeselected;
		}

		protected override void OnDetached(Widget widget)
		{
			// This removes the handler from the provider stored at attach and then clears it.
			_selectionStateProvider.Deselected -= OnWidgetDeselected;
			_selectionStateProvider = null;
		}

		private void OnWidgetDeselected(object sender, EventArgs e)
		{
			_onDeselected.Invoke(Widget);
			// The callback runs before Triggered, so Triggered listeners see any state the
			// callback has changed.
			Triggered?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler<EventArgs> Triggered;
	}
}
