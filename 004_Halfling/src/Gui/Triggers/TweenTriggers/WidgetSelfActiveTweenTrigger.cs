/*
 * Runs a tween while a widget is self-active. Attaching subscribes to SelfActivated and
 * SelfDeactivated, which start and stop the tween; detaching unsubscribes and stops it.
 */
using System;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Triggers;

namespace Halfling.Gui.Triggers.TweenTriggers
{
	public class WidgetSelfActiveTweenTrigger : BaseWidgetTweenTrigger
	{
		public WidgetSelfActiveTweenTrigger(AddInfluencersCallback addInfluencers) : base(addInfluencers)
		{
		}

		protected WidgetSelfActiveTweenTrigger(WidgetSelfActiveTweenTrigger copyFrom) : base(copyFrom)
		{
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetSelfActiveTweenTrigger(this);
		}

		protected override void OnAttached(Widget widget)
		{
			widget.SelfActivated += OnWidgetSelfActivated;
			widget.SelfDeactivated += OnWidgetSelfDeactivated;

			// Without this check, a widget that is already self-active when the trigger attaches
			// would not tween until it was deactivated and activated again.
			if(widget.SelfActive)
			{
				StartTween();
			}
		}

		protected override void OnDetached(Widget widget)
		{
			widget.SelfActivated -= OnWidgetSelfActivated;
			widget.SelfDeactivated -= OnWidgetSelfDeactivated;

			StopTween();
		}

		private void OnWidgetSelfActivated(object? sender, EventArgs e)
		{
			StartTween();
		}

		private void OnWidgetSelfDeactivated(object? sender, EventArgs e)
		{
			StopTween();
		}
	}
}
