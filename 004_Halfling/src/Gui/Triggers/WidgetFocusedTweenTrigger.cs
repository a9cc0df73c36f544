using System;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers
{
	/// <summary>
	/// Tweens in while the widget's focus provider holds focus, and out when it loses it.
	/// </summary>
	public class WidgetFocusedTweenTrigger : BaseWidgetTweenTrigger
	{
		private readonly Func<Widget, IFocusStateProvider> _getFocusStateProvider;
		private IFocusStateProvider _focusStateProvider;

		/// <summary>
		/// <paramref name="getFocusStateProvider"/> picks the provider on the attached widget; it runs
		/// once per attach.
		/// </summary>
		public WidgetFocusedTweenTrigger(Func<Widget, IFocusStateProvider> getFocusStateProvider, AddInfluencersCallback addInfluencers) : base(addInfluencers)
		{
			_getFocusStateProvider = getFocusStateProvider ?? throw new ArgumentNullException(nameof(getFocusStateProvider));
		}

		protected WidgetFocusedTweenTrigger(WidgetFocusedTweenTrigger copyFrom) : base(copyFrom)
		{
			_getFocusStateProvider = copyFrom._getFocusStateProvider;
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetFocusedTweenTrigger(this);
		}

		protected override void OnAttached(Widget widget)
		{
			_focusStateProvider = _getFocusStateProvider(widget);
			_focusStateProvider.Focused += OnFocused;
			_focusStateProvider.Defocused += OnDefocused;

			// A provider that already holds focus raises no Focused event.
			if (_focusStateProvider.IsFocused)
			{
				StartTween();
			}
		}

		protected override void OnDetached(Widget widget)
		{
			_focusStateProvider.Focused -= OnFocused;
			_focusStateProvider.Defocused -= OnDefocused;
			_focusStateProvider = null;
			StopTween();
		}

		private void OnFocused(object sender, EventArgs e)
		{
			StartTween();
		}

		private void OnDefocused(object sender, EventArgs e)
		{
			StopTween();
		}
	}
}
