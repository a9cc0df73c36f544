/*
 * Runs a tween while a widget is selected. Selection is read from an ISelectionStateProvider,
 * which a function supplied by the caller extracts from the widget. On attach, the provider is
 * fetched and stored, and its Selected and Deselected events start and stop the tween; a widget
 * that is already selected starts the tween at once. On detach, the handlers are removed, the
 * stored provider is cleared and the tween stops. OnDetached relies on the provider stored by
 * OnAttached, so every detach must follow an attach.
 */
using System;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers.TweenTriggers
{
	public partial class WidgetSelectedTweenTrigger : BaseWidgetTweenTrigger
	{
		public WidgetSelectedTweenTrigger(Func<Widget, ISelectionStateProvider> getSelectionStateProvider, AddInfluencersCallback addInfluencers) : base(addInfluencers)
		{
			if(getSelectionStateProvider is null) { throw new ArgumentNullException(nameof(getSelectionStateProvider)); }

			_getSelectionStateProvider = getSelectionStateProvider;
		}

		protected WidgetSelectedTweenTrigger(WidgetSelectedTweenTrigger copyFrom) : base(copyFrom)
		{
			_getSelectionStateProvider = copyFrom._getSelectionStateProvider;
		}

		/// <summary>
		/// Each factory casts the widget inside its lambda. Attaching the trigger to a widget of
		/// another type therefore throws InvalidCastException when the provider is fetched.
		/// </summary>
		public static WidgetSelectedTweenTrigger ForSelectableButton(AddInfluencersCallback addInfluencers)
		{
			return new WidgetSelectedTweenTrigger(w => ((SelectableButton)w).SelectionController,
												  addInfluencers);
		}

		public static WidgetSelectedTweenTrigger ForCheckButton(AddInfluencersCallback addInfluencers)
		{
			return new WidgetSelectedTweenTrigger(w => ((ToggleButton)w).SelectionController, addInfluencers);
		}

		public static WidgetSelectedTweenTrigger ForListItem(AddInfluencersCallback addInfluencers)
		{
			return new WidgetSelectedTweenTrigger(w => ((ListItem)w).SelectionController, addInfluencers);
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetSelectedTweenTrigger(this);
		}

		protected override void OnAttached(Widget widget)
		{
			// The provider is stored so that OnDetached unsubscribes from the same object, even if
			// the function would return a different one later.
			_selectionStateProvider = _getSelectionStateProvider(widget);

			_selectionStateProvider.Selected += OnWidgetSelected;
			_selectionStateProvider.Deselected += OnWidgetDeselected;

			if(_selectionStateProvider.IsSelected)
			{
				StartTween();
			}
		}

		protected override void OnDetached(Widget widget)
		{
			_selectionStateProvider.Selected -= OnWidgetSelected;
			_selectionStateProvider.Deselected -= OnWidgetDeselected;
			_selectionStateProvider = null;

			StopTween();
		}

		private void OnWidgetSelected(object? sender, EventArgs e)
		{
			StartTween();
		}

		private void OnWidgetDeselected(object? sender, EventArgs e)
		{
			StopTween();
		}
	}
}
