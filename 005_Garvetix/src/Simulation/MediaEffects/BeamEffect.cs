/*
 * Drives a beam's lifetime from two clock timestamps: a start time and a fade-out time.
 * PlayOneShot or PlayContinuous sets both and turns on rendering and updating. EndContinuous only
 * moves the fade-out time. Each Update either ends the effect once its fade-out is over or keeps
 * the bounds fresh, and it also advances the scroll time and eases the length. The fade helpers
 * read the same timestamps, so they need the effect to be playing.
 */
using Garvetix.Game;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Timing;
using System;

namespace Garvetix.Simulation.MediaEffects;

partial class BeamEffect : MediaEffect
{
	/// <summary>
	/// Scroll time, advanced each Update by a signed, intensity-dependent speed. It can run
	/// backwards.
	/// </summary>
	Time _beamTime;

	/// <summary>
	/// Both timestamps are null while idle. Update and the fade helpers test or dereference them.
	/// </summary>
	Time? _playingSince;
	Time? _fadingOutSince;
	/// <summary>
	/// Displayed length, eased toward Parameters.BeamLength rather than copied.
	/// </summary>
	float _curLength;

	public BeamEffect(BeamEffectRules rules)
		: base(rules)
	{
		if (rules == null) throw new ArgumentNullException("rules");

		Rules = rules;
		RenderBucket = rules.Bucket.ToRenderBucket();
		UpdateBucket = 5;
		
		// Off until one of the Play methods runs, so an idle beam costs nothing.
		RenderingEnabled = false;
		UpdatingEnabled = false;
	}

	public new BeamEffectRules Rules { get; }

	public override bool PlayOneShot(bool suppressDelay = false)
	{
		// Fancy rules play only with fancy particles on, and simple rules only with them off. A
		// skipped beam returns false and nothing starts.
		if (!Settings.FancyParticles && Rules.IsFancy) return false;
		if (Settings.FancyParticles && Rules.IsSimple) return false;
		// A pending delay returns true without starting. The delayed call comes back in with the
		// delay suppressed.
		if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
			return true;

		_playingSince = RootNode.Clock.Time;
		// Example: at t=10 with FadeInTime 0.2 and HoldTime 0.5, fade-out starts at 10.7. With
		// FadeOutTime 0.3 the effect ends at 11.0.
		_fadingOutSince = RootNode.Clock.Time + Rules.FadeInTime + Rules.HoldTime;
		_curLength = 0;

		RenderingEnabled = true;
		UpdatingEnabled = true;

		return true;
	}

	public override void PlayContinuous()
	{
		if (!Settings.FancyParticles && Rules.IsFancy) return;
		if (Settings.FancyParticles && Rules.IsSimple) return;

		_playingSince = RootNode.Clock.Time;
		// A fade-out that never comes holds the beam until EndContinuous.
		_fadingOutSince = Time.MaxValue;
		_curLength = 0;

		RenderingEnabled = true;
		UpdatingEnabled = true;
	}

	public override void EndContinuous(bool immediate)
	{
		// Time.MinValue puts the remove time behind the clock, so the next Update ends the beam
		// without a fade.
		_fadingOutSince = immediate ? Time.MinValue : RootNode.Clock.Time;
	}

	protected override void Update(SceneRoot root)
	{
		if (_playingSince != null)
		{
			Time removeTime = _fadingOutSince.Value + Rules.FadeOutTime;
			// The end time is fade-out start plus FadeOutTime.
			if (root.Clock.Time >= removeTime)
			{
				_playingSince = null; _fadingOutSince = null;
				RenderingEnabled = false;
				UpdatingEnabled = false;
				OnFinished();
			}
			else
			{
				// The beam changes while it plays, so bounds are recomputed every frame.
				SetNeedsReBound();
			}
		}

		float intensity = Parameters.Intensity;
		// The exponent comes before the clamp. Example: 0.5 with exponent 2 gives 0.25, which
		// stays 0.25 in 0..1.
		intensity = Mathx.Clamp(Mathx.Pow(intensity, Rules.IntensityExponent), Rules.ClampIntensity);

		// The speed is looked up by magnitude, and the sign sets the direction.
		_beamTime += (float)root.Clock.DeltaTime * Mathx.UnclampedLerp(Rules.SpeedOverIntensity, Mathx.Abs(intensity)) * Mathx.Sign(intensity);

		float curLength = Parameters.BeamLength;
		// Example: length 0, target 100, speed 200, delta 0.1 gives 20. An infinite speed jumps
		// straight to the target.
		if (curLength > _curLength)
		{
			_curLength = float.IsPositiveInfinity(Rules.LengthIncreaseSpeed) ? curLength :
				Mathx.MoveToward(_curLength, curLength, Rules.LengthIncreaseSpeed * (float)root.Clock.DeltaTime);
		}
		else if (curLength < _curLength)
		{
			_curLength = float.IsPositiveInfinity(Rules.LengthDecreaseSpeed) ? curLength :
				Mathx.MoveToward(_curLength, curLength, Rules.LengthDecreaseSpeed * (float)root.Clock.DeltaTime);
		}
	}

	Color GetFadeColor(float intensity)
	{
		float time = (float)RootNode.Clock.Time;

		Color c;
		// Before fade-out, the colour runs from FadeFromColor at start to white at start plus
		// FadeInTime. After fade-out starts, it runs from white back to FadeToColor.
		if (time > _fadingOutSince.Value)
		{
			// The reversed InverseLerp gives 1 at fade-out start and 0 at its end.
			c = Color.Lerp(Rules.FadeToColor, Color.White, Mathx.InverseLerp(
				(_fadingOutSince.Value + Rules.FadeOutTime), _fadingOutSince.Value, time));
		}
		else
		{
			c = Color.Lerp(Rules.FadeFromColor, Color.White, Mathx.InverseLerp(
				_playingSince.Value, (_playingSince.Value + Rules.FadeInTime), time));
		}
		// Alpha is scaled by AlphaOverIntensity at the absolute intensity.
		c.A *= Mathx.UnclampedLerp(Rules.AlphaOverIntensity, Mathx.Abs(intensity));
		return c;
	}

	/// <summary>
	/// Same fade curve as GetFadeColor, then scaled by ThicknessOverIntensity.
	/// </summary>
	float GetFadeThicknessScale(float intensity)
	{
		float time = (float)RootNode.Clock.Time;

		float s;
		if (time > _fadingOutSince.Value)
		{
			s = Mathx.Lerp(Rules.FadeToThicknessScale, 1, Mathx.InverseLerp(
				(_fadingOutSince.Value + Rules.FadeOutTime), _fadingOutSince.Value, time));
		}
		else
		{
			s = Mathx.Lerp(Rules.FadeFromThicknessScale, 1, Mathx.InverseLerp(
				_playingSince.Value, (_playingSince.Value + Rules.FadeInTime), time));
		}
		s *= Mathx.UnclampedLerp(Rules.ThicknessOverIntensity, Mathx.Abs(intensity));
		return s;
	}

	/// <summary>
	/// Same fade curve, with no intensity term.
	/// </summary>
	float GetFadeLengthScale()
	{
		float time = (float)RootNode.Clock.Time;

		float l;
		if (time > _fadingOutSince.Value)
		{
			l = Mathx.Lerp(Rules.FadeToLengthScale, 1, Mathx.InverseLerp(
				(_fadingOutSince.Value + Rules.FadeOutTime), _fadingOutSince.Value, time));
		}
		else
		{
			l = Mathx.Lerp(Rules.FadeFromLengthScale, 1, Mathx.InverseLerp(
				_playingSince.Value, (_playingSince.Value + Rules.FadeInTime), time));
		}
		return l;
	}

	protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
	{
		float intensity = Parameters.Intensity;
		intensity = Mathx.Clamp(Mathx.Pow(intensity, Rules.IntensityExponent), Rules.ClampIntensity);

		GetInterpolatedRenderCoordinates(out Vector2 begin, out Vector2 end, out float spriteSizeX);
		spriteSizeX *= GetFadeThicknessScale(intensity);

		// The box around both ends, padded on every side by the faded sprite width.
		Rect bounds = Rect.BoundPoints(begin, end);
		return bounds.Inflate(spriteSizeX, spriteSizeX);
	}
}
