/*
 * Plays a curved shield-arc sprite on its node for a one-shot or a continuous effect, fading its
 * tint and scale in and out. Playing stores a start time and the time when fade-out begins; Update
 * compares the clock with the fade-out end and, once past it, clears both times, turns rendering
 * and updating off and reports the effect finished. Draw reads the same two times through
 * GetFadeColor and GetFadeScale. The quads it draws come ready-made from the rules object.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	class ArcShieldEffect : MediaEffect
	{
		/// <summary>
		/// Fixed for this instance's whole life and sent to the arc material's shader on every
		/// draw.
		/// </summary>
		private readonly float _randomWaveTimeOffset = App.Rand.Single();
		private readonly float _randomWaveUOffset = App.Rand.Single();

		/// <summary>
		/// Both times are null while idle; Update and the fade helpers only act while _playingSince
		/// has a value.
		/// </summary>
		private Time? _playingSince = null;
		private Time? _fadingOutSince = null;

		public ArcShieldEffectRules Rules { get; }

		public ArcShieldEffect(ArcShieldEffectRules rules)
			: base(rules)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			Rules = rules;

			RenderBucket = rules.Bucket.ToRenderBucket();
			UpdateBucket = 5;
			// The effect starts hidden and idle; PlayOneShot or PlayContinuous turns both flags
			// on.
			RenderingEnabled = false;
			UpdatingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			// When ConfigureOneShotDelay returns true, the arc is not started here, yet the call
			// still reports success.
			if (ConfigureOneShotDelay(Rules.Delay.GetValue(Parameters), suppressDelay))
				return true;
			
			_playingSince = RootNode.Clock.Time;
			// For example, a start at 10 with FadeInTime 0.2 and HoldTime 1 begins fading at 11.2;
			// with FadeOutTime 0.3 Update ends it at 11.5.
			_fadingOutSince = _playingSince.Value + Rules.FadeInTime + Rules.HoldTime;
			RenderingEnabled = true;
			UpdatingEnabled = true;

			return true;
		}

		public override void PlayContinuous()
		{
			_playingSince = RootNode.Clock.Time;
			// A continuous arc never reaches fade-out until EndContinuous moves _fadingOutSince.
			_fadingOutSince = Time.MaxValue;
			RenderingEnabled = true;
			UpdatingEnabled = true;
		}

		public override void EndContinuous(bool immediate)
		{
			// Time.MinValue puts the fade-out end in the past, so the next Update ends the effect
			// at once.
			_fadingOutSince = immediate ? Time.MinValue : RootNode.Clock.Time;
		}

		protected override void Update(SceneRoot root)
		{
			if (_playingSince != null)
			{
				var finish = _fadingOutSince.Value + Rules.FadeOutTime;
				if (root.Clock.Time >= finish)
				{
					_playingSince = null;
					_fadingOutSince = null;
					RenderingEnabled = false;
					UpdatingEnabled = false;
					OnFinished();
					return;
				}

				// The render bounds are asked for again on every frame while the arc plays.
				SetNeedsReBound();
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			float fadeScale = GetFadeScale();
			var angleTransform = Matrix.Translation(-Rules.Radius, 0) * Matrix.Scaling(fadeScale, fadeScale);

			using (App.Graphics.PushTransformMultiply(Node.WorldTransform * angleTransform))
			{
				App.Graphics.SetToMaterial(Rules.ArcSprite);
				App.Graphics.SetFloat(ShaderConstantIDs.RandomWaveTimeOffset, _randomWaveTimeOffset);
				App.Graphics.SetFloat(ShaderConstantIDs.RandomWaveUOffset, _randomWaveUOffset);
				App.Graphics.SetFloat(ShaderConstantIDs.PowerLevel, Parameters.Intensity);
				// The blueprint overlay's opacity dims the arc: at 0.25 it keeps three quarters of
				// its fade color.
				App.Graphics.Color *= GetFadeColor() * (1 - ((SimRoot)root).Overlays.BlueprintOpacity);
				App.Graphics.Draw(Rules.ArcQuads);
			}
		}

		private Color GetFadeColor()
		{
			var t = RootNode.Clock.Time;
			if (t > _fadingOutSince)
			{
				return Color.Lerp(Rules.FadeToColor, Color.White, Mathx.InverseLerp((_fadingOutSince.Value + Rules.FadeOutTime), _fadingOutSince.Value, t));
			}
			else
			{
				return Color.Lerp(Rules.FadeFromColor, Color.White, Mathx.InverseLerp(_playingSince.Value, (_playingSince.Value + Rules.FadeInTime), t));
			}
		}

		private float GetFadeScale()
		{
			var t = RootNode.Clock.Time;
			if (t > _fadingOutSince)
			{
				// Fade-out runs backwards from the fade-out end: at _fadingOutSince the factor is
				// 1 and the scale is 1, and at the end it is FadeToScale.
				return Mathx.Lerp(Rules.FadeToScale, 1.0f, Mathx.InverseLerp((_fadingOutSince.Value + Rules.FadeOutTime), _fadingOutSince.Value, t));
			}
			else
			{
				// Fade-in example: with FadeFromScale 0.5 and FadeInTime 0.2, at 0.1 after the
				// start the factor is 0.5, giving scale 0.75.
				return Mathx.Lerp(Rules.FadeFromScale, 1.0f, Mathx.InverseLerp(_playingSince.Value, (_playingSince.Value + Rules.FadeInTime), t));
			}
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport,
			SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			// The box is 2×Radius on a side, centered on the node, and is not scaled by the fade.
			var center = Node.WorldLocation;
			var size = new Vector2(Rules.Radius * 2, Rules.Radius * 2);
			return Rect.CenteredOn(ref center, ref size);
		}
	}
}
