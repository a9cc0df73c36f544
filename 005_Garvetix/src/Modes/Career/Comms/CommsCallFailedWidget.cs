/*
 * Builds a top-centre notice naming the unanswered ship, with an icon and a label. Being parented
 * starts a single wait, after which the widget takes itself off its parent.
 */
using System;
using Garvetix.Game;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Comms
{
	/// <summary>
	/// Tells the player that a hailed ship did not answer. It removes itself once the failure
	/// sound has played; callers wait for its Unparented event.
	/// </summary>
	internal class CommsCallFailedWidget : SimpleBox
	{
		public Ship Callee { get; }

		public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;

		public CommsCallFailedWidget(Ship callee)
		{
			if (callee == null) throw new ArgumentNullException(nameof(callee));
			Callee = callee;

			AnchorRect = new Rect(0.5f, 0f, 0.5f, 0f);
			// With the anchor at x 0.5, an x of -200 and a width of 400 centre the box, 80 below
			// the top.
			Rect = new Rect(-200, 80, 400, 48);

			var icon = new Image(Rules.HailingFailedIcon);
			icon.Rect = new Rect(4, 4, 40, 40);
			AddChild(icon);

			var text = new Label();
			text.AnchorRect = AnchorPresets.Fill;
			text.Left = 52;
			text.Right = -4;
			text.TextRenderer.HAlignment = HAlignment.Left;
			text.TextRenderer.VAlignment = VAlignment.Middle;
			text.TextRenderer.OversizeMode = OversizeMode.ShrinkFont;
			text.TextProvider = Strings.KeyStringFmt("CommsBox/HailFailedFmt", callee.Metadata.ShipName);
			AddChild(text);

			Parented += OnParented;
		}

		async void OnParented(object sender, ParentEventArgs e)
		{
			// Unhooking first means a later re-parenting starts no second timer.
			Parented -= OnParented;
			var sounds = Rules.HailFailedSound?.Sounds;
			// Only the first clip's length counts; with no clips set, the wait is 2.
			Time duration = sounds != null && sounds.Count > 0 ? sounds[0].Duration : (Time)2f;
			await App.Clock.UntilElapsed(duration);
			RemoveFromParent();
		}

		void RemoveFromParent()
		{
			// The widget may already be detached by the time the wait ends, so it unparents only
			// while it still has a parent.
			if (Parent != null)
				Garvetix.Game.Gui.Extensions.Unparent(this);
		}
	}
}
