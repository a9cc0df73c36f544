/*
 * Runs a tween for as long as a given mouse button is held on a widget. Attaching registers press
 * and release handlers for that button; pressing starts the tween and releasing stops it.
 * Detaching unregisters both handlers and stops any tween that is still running.
 */
using System;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Triggers;
using Halfling.Input;

namespace Halfling.Gui.Triggers.TweenTriggers
{
	public partial class WidgetMousePressedTweenTrigger : BaseWidgetTweenTrigger
	{
		public WidgetMousePressedTweenTrigger(IInputButton mouseButton, AddInfluencersCallback addInfluencers) : base(addInfluencers)
		{
			// The button is required because both registrations and both unregistrations use it; a
			// clone shares the same button object.
			if(mouseButton is null) { throw new ArgumentNullException(nameof(mouseButton)); }

			_btn = mouseButton;
		}

		protected WidgetMousePressedTweenTrigger(WidgetMousePressedTweenTrigger copyFrom) : base(copyFrom)
		{
			_btn = copyFrom._btn;
		}

		public override IWidgetTrigger Clone()
		{
			return new WidgetMousePressedTweenTrigger(this);
		}

		protected override void OnAttached(Widget widget)
		{
			widget.RegisterMouseButtonPressed(_btn, OnWidgetMousePressed);
			widget.RegisterMouseButtonReleased(_btn, OnWidgetMouseReleased);
		}

		protected override void OnDetached(Widget widget)
		{
			widget.UnregisterMouseButtonPressed(_btn, OnWidgetMousePressed);
			widget.UnregisterMouseButtonReleased(_btn, OnWidgetMouseReleased);

			StopTween();
		}

		private void OnWidgetMousePressed(object? sender, EventArgs e)
		{
			StartTween();
		}

		private void OnWidgetMouseReleased(object? sender, EventArgs e)
		{
			StopTween();
		}
	}
}
