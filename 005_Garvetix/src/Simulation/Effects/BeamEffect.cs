/*
 * Draws a straight textured beam as one rotated quad that starts at the node and runs along its
 * world rotation. The beam's colour, thickness and length fade over a timed play sequence.
 * One-shot play schedules the fade-out after the fade-in and hold times, continuous play holds
 * until EndContinuous, and Update finishes the effect once FadeOutTime has passed after the
 * fade-out start. Draw and GetRenderBounds compute the same endpoints and thickness, so the bounds
 * match what is drawn.
 */
using System;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	internal class BeamEffect : SimEffect
	{
		public BeamEffectRules Rules { get; }
		/// <summary>
		/// Both are null while idle. They split the time into a fade-in and hold phase before
		/// _fadingOutSince and a fade-out phase after it.
		/// </summary>
		private Time? _playingSince;
		private Time? _fadingOutSince;

		public BeamEffect(BeamEffectRules rules, EffectParameters parameters) : base(rules, parameters)
		{
			if (rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
			RenderBucket = rules.Bucket.ToRenderBucket();
			UpdateBucket = 19;
			RenderingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			if (ConfigureOneShotDelay(Rules.Delay, suppressDelay))
			{
				return true;
			}

			_playingSince = RootNode.Clock.Time;
			// Example: played at 5 with FadeInTime 0.1 and HoldTime 0.3, the fade-out starts at
			// 5.4.
			_fadingOutSince = RootNode.Clock.Time + Rules.FadeInTime + Rules.HoldTime;
			RenderingEnabled = true;
			return true;
		}

		public override void PlayContinuous()
		{
			_playingSince = RootNode.Clock.Time;
			// A continuous beam stays fully faded in until EndContinuous moves the fade-out start
			// to now.
			_fadingOutSince = Time.MaxValue;
			RenderingEnabled = true;
		}

		public override void EndContinuous()
		{
			_fadingOutSince = RootNode.Clock.Time;
		}

		protected override void Update(SceneRoot root)
		{
			if (_playingSince.HasValue)
			{
				var stopTime = _fadingOutSince.Value + Rules.FadeOutTime;

				if (root.Clock.Time >= stopTime)
				{
					_playingSince = null;
					_fadingOutSince = null;
					OnFinished();
				}
				else
				{
					SetNeedsReBound();
				}
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			// The beam extends from the node along its world rotation. Example: BeamLength 100 at
			// length scale 0.5 ends 50 units away.
			Vector2D end = Node.WorldLocation;
			var fullLength = Parameters.BeamLength * GetFadeLengthScale();
			Direction direction = Node.WorldRotation;
			Vector2D start = end + Vector2D.FromAngle(direction) * fullLength;
			// Thickness comes from the sprite's X size, scaled by the current thickness fade.
			var thickness = Rules.BeamSprite.Size.X * GetFadeThicknessScale();

			// The rectangle is centred between the two endpoints with width equal to the length
			// and height equal to the thickness, and the quad rotates it to the beam direction.
			Rect rect = Rect.CenteredOn((end + start) / 2, new Vector2D(fullLength, thickness));
			var quad = new Quad(rect, direction, Rules.BeamSprite);

			App.Graphics.SetToMaterial(Rules.BeamSprite);
			App.Graphics.Color *= GetFadeColor();
			// The drawn length is passed to the shader alongside the material.
			App.Graphics.SetFloat(ShaderConstantIDs.Length, fullLength);
			App.Graphics.Draw(ref quad);
		}

		private Color GetFadeColor()
		{
			float currentTime = (float)RootNode.Clock.Time;

			// In the fade-out phase the factor falls from 1 at the fade-out start to 0 after
			// FadeOutTime, blending white toward FadeToColor. Before that phase it rises from
			// FadeFromColor to white over FadeInTime.
			if (currentTime > _fadingOutSince)
			{
				return Color.Lerp(
					Rules.FadeToColor,
					Color.White,
					Mathx.InverseLerp((float)(_fadingOutSince + Rules.FadeOutTime), (float)_fadingOutSince,
						currentTime)
				);
			}

			return Color.Lerp(
				Rules.FadeFromColor,
				Color.White,
				Mathx.InverseLerp((float)_playingSince.Value, (float)(_playingSince + Rules.FadeInTime), currentTime)
			);
		}

		private float GetFadeThicknessScale()
		{
			float currentTime = (float)RootNode.Clock.Time;

			if (currentTime > _fadingOutSince)
			{
				return Mathx.Lerp(
					Rules.FadeToThicknessScale,
					1,
					Mathx.InverseLerp((float)(_fadingOutSince + Rules.FadeOutTime), (float)_fadingOutSince, currentTime)
				);
			}

			return Mathx.Lerp(
				Rules.FadeFromThicknessScale,
				1,
				Mathx.InverseLerp((float)_playingSince.Value, (float)(_playingSince + Rules.FadeInTime), currentTime)
			);
		}

		private float GetFadeLengthScale()
		{
			float currentTime = (float)RootNode.Clock.Time;

			// Uses the same phases and interpolation as the colour fade, applied to
			// FadeFromLengthScale and FadeToLengthScale.
			if (currentTime > _fadingOutSince)
			{
				return Mathx.Lerp(
					Rules.FadeToLengthScale,
					1,
					Mathx.InverseLerp((float)(_fadingOutSince + Rules.FadeOutTime), (float)_fadingOutSince, currentTime)
				);
			}

			return Mathx.Lerp(
				Rules.FadeFromLengthScale,
				1,
				Mathx.InverseLerp((float)_playingSince.Value, (float)(_playingSince + Rules.FadeInTime), currentTime)
			);
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root,
			RotRect viewRect)
		{
			Vector2D end = Node.WorldLocation;
			var fullLength = Parameters.BeamLength * GetFadeLengthScale();
			Direction direction = Node.WorldRotation;
			Vector2D start = end + Vector2D.FromAngle(direction) * fullLength;
			var thickness = Rules.BeamSprite.Size.X * GetFadeThicknessScale();

			// An axis-aligned box around both endpoints, widened by the thickness on every side so
			// that it covers the rotated quad.
			return Rect.BoundPoints(end, start).Inflate(thickness, thickness);
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "Beam")]
	internal class BeamEffectRules : SimEffectRules
	{
		/// <summary>
		/// With the defaults, the beam fades from and to transparent white at full thickness and
		/// length.
		/// </summary>
		[Serialize(Optional = true)]
		public Color FadeFromColor = Color.TransparentWhite;

		[Serialize(Optional = true)]
		public Color FadeToColor = Color.TransparentWhite;

		[Serialize(Optional = true)]
		public float FadeInTime;

		[Serialize(Optional = true)]
		public float HoldTime;

		[Serialize(Optional = true)]
		public float FadeOutTime;

		[Serialize]
		public ISprite BeamSprite;

		[Serialize(Optional = true)]
		public float FadeFromThicknessScale = 1;

		[Serialize(Optional = true)]
		public float FadeToThicknessScale = 1;

		[Serialize(Optional = true)]
		public float FadeFromLengthScale = 1;

		[Serialize(Optional = true)]
		public float FadeToLengthScale = 1;

		[Serialize]
		public EffectBucket Bucket;

		public override SimEffect CreateGameEffect(EffectParameters parameters)
		{
			return new BeamEffect(this, parameters);
		}
	}
}
