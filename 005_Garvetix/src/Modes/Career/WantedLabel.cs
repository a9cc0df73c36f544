/*
 * Fades a top-of-screen wanted banner in and out from a per-frame handler, without any caller
 * having to toggle it. _baseAlpha moves toward 1 or 0 at one unit per second and decides whether
 * the label is active. Its first frame of being active triggers the intro. _timeRemainingT is a
 * smoothed copy of the wanted time fraction, and it sets how the bright and dim labels are
 * clipped.
 */
using System;
using Garvetix.Graphics;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;

namespace Garvetix.Modes.Career
{
	internal class WantedLabel : SimpleBox
	{
		/// <summary>
		/// The banner shown at the top of the screen while the local player is wanted: it fades in
		/// with an alert sound, and its bright text shrinks from the right (uncovering the dim text)
		/// as the wanted time runs out. It checks each frame, before drawing, whether to show.
		/// </summary>
		public WantedLabel(CareerGameModeManager mode)
		{
			this._mode = mode ?? throw new ArgumentNullException(nameof(mode));

			base.NineSlice.Flags = NineSliceFlags.None;
			base.AnchorRect = AnchorPresets.TopCenter;
			base.Size = new Vector2(300f, 40f);
			// X of -150 is half the 300 width, which centres the box on the top-centre anchor.
			base.Location = new Vector2(-150f, 60f);
			base.InputBlockMode = InputBlockMode.None;
			// Starting inactive means the first frame the player is wanted counts as newly shown
			// and plays the intro.
			base.SelfActive = false;

			this._dim = CreateLabel(0.4f);
			this._bright = CreateLabel(1f);
			base.AddChild(this._dim);
			base.AddChild(this._bright);

			base.BeforeFrameDraw += this.OnBeforeDraw;

			Label CreateLabel(float alpha)
			{
				var label = new Label
				{
					TextProvider = Localization.Strings.KeyString("CareerMode/Wanted"),
					AnchorRect = AnchorPresets.Fill,
					InputBlockMode = InputBlockMode.None,
				};
				label.TextRenderer.FontSize = 32;
				label.TextRenderer.FontStyle = Halfling.Graphics.Text.FontStyle.Bold;
				label.TextRenderer.Color = new Halfling.Graphics.Color(1f, 0.25f, 0.25f, alpha);
				return label;
			}
		}

		private void OnBeforeDraw(object sender, EventArgs e)
		{
			float timeFractionRemaining;
			if (this._mode.SimMode.Wanted.IsLocalPlayerWanted)
			{
				// At one unit per second, a full fade in or out takes about one second.
				this._baseAlpha = Mathx.MoveToward(this._baseAlpha, 1f, (float)App.Clock.DeltaTime);
				timeFractionRemaining = this._mode.SimMode.Wanted.GetLocalPlayerWantedTimeFractionRemaining();
			}
			else
			{
				this._baseAlpha = Mathx.MoveToward(this._baseAlpha, 0f, (float)App.Clock.DeltaTime);
				timeFractionRemaining = 0f;
			}
			bool wasActive = base.SelfActive;
			base.SelfActive = this._baseAlpha > 0f;
			if (base.SelfActive)
			{
				// The banner also fades as the map view comes in, e.g. alpha 0.8 with map factor
				// 0.5 gives 0.4.
				base.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, this._baseAlpha * (1f - this._mode.Game.MapDisplayFactor));
				// The bright label's alpha pulses over time as 1 plus 0.75 times a wave of the
				// clock time.
				float brightAlpha = 1f + Mathx.Wave((float)App.Clock.Time, 1f) * 0.75f;
				this._bright.RenderSettings.ColorScale = new Halfling.Graphics.Color(1f, 1f, 1f, brightAlpha);
				if (!wasActive)
				{
					base.Animator.TweenScaleFrom(new Vector2(2f), 0.5f, new EasingFunc(Mathx.EaseIn), false, DimensionMask.X | DimensionMask.Y, null);
					App.Audio.Play(this._mode.Rules.Wanted.WantedAlertSound, AudioGroups.Interface, false);
					// On first showing, the bar jumps straight to the current fraction instead of
					// sweeping there.
					this._timeRemainingT = timeFractionRemaining;
				}
				else
				{
					// After that it moves toward the fraction at up to 2 units per second,
					// smoothing sudden changes.
					this._timeRemainingT = Mathx.MoveToward(this._timeRemainingT, timeFractionRemaining, (float)App.Clock.DeltaTime * 2f);
				}
				// E.g. with a 300-wide rect and t = 0.25, bright shows its left 75 units and dim
				// shows the rest from 75 to 300.
				if (this._timeRemainingT < 1f)
				{
					Rect brightRect = this._bright.ScreenRect;
					brightRect.Width *= this._timeRemainingT;
					this._bright.RenderSettings.Clipper = new Rect?(brightRect);
					Rect dimRect = this._dim.ScreenRect;
					dimRect.Left = Mathx.Lerp(dimRect.Left, dimRect.Right, this._timeRemainingT);
					this._dim.RenderSettings.Clipper = new Rect?(dimRect);
					this._dim.SelfActive = true;
					// Returning skips the full-time reset below, which would undo this clipping.
					return;
				}
				// With full time left, the bright label covers everything and the dim one is
				// hidden.
				this._bright.RenderSettings.Clipper = null;
				this._dim.SelfActive = false;
			}
		}

		private readonly CareerGameModeManager _mode;

		private readonly Label _bright;

		private readonly Label _dim;

		/// <summary>
		/// Fade level from 0 to 1; the label is active while it is above 0.
		/// </summary>
		private float _baseAlpha;

		/// <summary>
		/// Smoothed fraction of wanted time left, from 0 to 1, used to set the clip split.
		/// </summary>
		private float _timeRemainingT;
	}
}
