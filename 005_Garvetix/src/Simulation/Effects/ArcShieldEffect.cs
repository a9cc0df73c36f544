/*
 * Draws a curved shield band around the effect's node and fades its colour and size in and out
 * over time. When the rules are read, the arc is split into a fixed set of textured quads once,
 * and every effect created from those rules draws that same mesh. A one-shot play schedules the
 * fade-out for after the fade-in and hold times. A continuous play postpones the fade-out until
 * EndContinuous sets it to the current time. Each Update either ends the effect once the fade-out
 * has finished or requests new render bounds. Draw reads the same two timestamps to pick the
 * current colour and scale.
 */
using System;
using Garvetix.Serialization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Effects
{
	internal class ArcShieldEffect : SimEffect
	{
		public ArcShieldEffectRules Rules { get; }

		/// <summary>
		/// Each is chosen once per instance and sent to the arc shader in Draw under the matching
		/// shader constant.
		/// </summary>
		private readonly float _randomWaveTimeOffset = App.Rand.Single();
		private readonly float _randomWaveUOffset = App.Rand.Single();
		/// <summary>
		/// Both timestamps are null while the effect is idle and are set together by the play
		/// methods. The fade helpers treat times after _fadingOutSince as the fade-out phase and
		/// anything earlier as fade-in or hold.
		/// </summary>
		private Time? _playingSince;
		private Time? _fadingOutSince;

		public ArcShieldEffect(ArcShieldEffectRules rules, EffectParameters parameters)
			: base(rules, parameters)
		{
			if (rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
			RenderBucket = rules.Bucket.ToRenderBucket();
			UpdateBucket = 19;
			// Nothing is drawn until PlayOneShot or PlayContinuous turns rendering on.
			RenderingEnabled = false;
		}

		public override bool PlayOneShot(bool suppressDelay = false)
		{
			// When ConfigureOneShotDelay reports true, return at once and leave the timeline
			// unset.
			if (ConfigureOneShotDelay(Rules.Delay, suppressDelay))
			{
				return true;
			}

			_playingSince = RootNode.Clock.Time;
			// Example: at time 10 with FadeInTime 0.2 and HoldTime 1, the fade-out starts at 11.2,
			// and Update finishes the effect at 11.2 + FadeOutTime.
			_fadingOutSince = RootNode.Clock.Time + Rules.FadeInTime + Rules.HoldTime;
			RenderingEnabled = true;
			return true;
		}

		public override void PlayContinuous()
		{
			_playingSince = RootNode.Clock.Time;
			// A fade-out start of Time.MaxValue keeps the effect in its fade-in and hold phase
			// until EndContinuous replaces it with the current time.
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

				// Finishing clears both timestamps before OnFinished, so a later Update does
				// nothing until the effect is played again.
				if (root.Clock.Time >= stopTime)
				{
					_playingSince = null;
					_fadingOutSince = null;
					OnFinished();
				}
				else
				{
					// Asked for on every update while playing, because the effect's visible state
					// changes with time.
					SetNeedsReBound();
				}
			}
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			float fadeScale = GetFadeScale();
			// Combines a translation of -Radius along X with the current fade scale, and the
			// result is then combined with the node's world transform.
			var angleTransform = Matrix.Translation(-Rules.Radius, 0) *
				Matrix.Scaling(fadeScale, fadeScale);

			var arcWorldTransform = Node.WorldTransform * angleTransform;

			using (App.Graphics.PushTransformMultiply(arcWorldTransform))
			{
				App.Graphics.SetToMaterial(Rules.ArcSprite);
				App.Graphics.SetFloat(ShaderConstantIDs.RandomWaveTimeOffset, _randomWaveTimeOffset);
				App.Graphics.SetFloat(ShaderConstantIDs.RandomWaveUOffset, _randomWaveUOffset);
				App.Graphics.SetFloat(ShaderConstantIDs.PowerLevel, Parameters.Intensity);
				// The fade colour is weakened by the blueprint overlay opacity, so at full opacity
				// the colour multiplier becomes zero.
				App.Graphics.Color *= GetFadeColor() * (1 - Sim.Overlays.BlueprintOpacity);
				App.Graphics.Draw(Rules.ArcQuads);
			}
		}

		private Color GetFadeColor()
		{
			float currentTime = (float)RootNode.Clock.Time;

			// During the fade-out the interpolation runs from 1 at the fade-out start to 0 when it
			// ends. Example: with the fade-out starting at 10 and FadeOutTime 0.5, time 10.25
			// gives 0.5, halfway between FadeToColor and white.
			if (currentTime > _fadingOutSince)
			{
				return Color.Lerp(
					Rules.FadeToColor,
					Color.White,
					Mathx.InverseLerp((float)(_fadingOutSince + Rules.FadeOutTime), (float)_fadingOutSince, currentTime)
				);
			}

			// During fade-in and hold the factor rises from 0 (FadeFromColor) at the play time to
			// 1 (white) once FadeInTime has passed.
			return Color.Lerp(
				Rules.FadeFromColor,
				Color.White,
				Mathx.InverseLerp((float)_playingSince.Value, (float)(_playingSince + Rules.FadeInTime), currentTime)
			);
		}

		private float GetFadeScale()
		{
			float currentTime = (float)RootNode.Clock.Time;

			// Uses the same phase split and interpolation as GetFadeColor, but blends
			// FadeFromScale or FadeToScale toward 1.
			if (currentTime > _fadingOutSince)
			{
				return Mathx.Lerp(
					Rules.FadeToScale,
					1,
					Mathx.InverseLerp((float)(_fadingOutSince + Rules.FadeOutTime), (float)_fadingOutSince, currentTime)
				);
			}

			return Mathx.Lerp(
				Rules.FadeFromScale,
				1,
				Mathx.InverseLerp((float)_playingSince.Value, (float)(_playingSince + Rules.FadeInTime), currentTime)
			);
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root,
			RotRect viewRect)
		{
			// A square with side 2 × Radius, centred on the node.
			return Rect.CenteredOn(Node.WorldLocation, new Vector2D(Rules.Radius * 2, Rules.Radius * 2));
		}
	}

	[SerializeContent(Explicit = true)]
	[SerialDerivedType(TypeName = "ArcShield")]
	internal class ArcShieldEffectRules : SimEffectRules
	{
		/// <summary>
		/// With the defaults, colours fade from and to transparent white, and scales stay at 1
		/// throughout.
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

		[Serialize(Optional = true)]
		public float FadeFromScale = 1;

		[Serialize(Optional = true)]
		public float FadeToScale = 1;

		// The radius to use
		[Serialize]
		public float Radius;

		// The arc to show, centered around the effect's direction
		[Serialize]
		public Angle Arc;

		// The arc sprite to use
		[Serialize]
		public ISprite ArcSprite;

		// How many segments to split the sprite into
		[Serialize]
		public int ArcSpriteSegments;

		// The bucket this effect should be rendered in
		[Serialize]
		public EffectBucket Bucket;

		public readonly GraphicsArray<Quad> ArcQuads;

		[GenericConstructor]
		private ArcShieldEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// ReflectiveRead must fill Radius, Arc, ArcSprite and ArcSpriteSegments before this
			// loop uses them. A segment count of zero produces an empty mesh.
			Quad[] quads = new Quad[ArcSpriteSegments];
			for (int i = 0; i < ArcSpriteSegments; i++)
			{
				var quad = new Quad(Vector2D.Zero, ArcSprite);

				Angle unitQuadSize = Arc / ArcSpriteSegments;
				Angle angleOffset = Arc / 2;

				// The slices are equal and centred on angle zero. Example: Arc 90° with 3 segments
				// gives -45..-15, -15..15 and 15..45.
				Angle curQuadAngle = unitQuadSize * i - angleOffset;
				Angle nextQuadAngle = unitQuadSize * (i + 1) - angleOffset;

				Vector2D v1 = Vector2D.FromAngle(curQuadAngle);
				Vector2D v2 = Vector2D.FromAngle(nextQuadAngle);

				// The band's thickness is the sprite's height. V1 and V2 sit on the outer edge and
				// V3 and V4 on the inner edge.
				float innerRadius = Radius - ArcSprite.Size.Y;

				quad.V1.Location = (Vector3D)(v1 * Radius);
				quad.V2.Location = (Vector3D)(v2 * Radius);
				quad.V3.Location = (Vector3D)(v1 * innerRadius);
				quad.V4.Location = (Vector3D)(v2 * innerRadius);

				// U runs from i/N to (i+1)/N, so the texture stretches once across the whole arc
				// rather than repeating per slice.
				var currentSegmentU = (float)i / ArcSpriteSegments;
				var nextSegmentU = (float)(i + 1) / ArcSpriteSegments;
				quad.V1.TextureUV.X = quad.V3.TextureUV.X = currentSegmentU;
				quad.V2.TextureUV.X = quad.V4.TextureUV.X = nextSegmentU;

				// Alpha is zeroed on the outer edge of the first slice and the last slice, fading
				// the arc's two ends. With a single segment only the first branch runs, so only
				// the leading edge is faded.
				if (i == 0)
				{
					quad.V1.Color.A = 0;
					quad.V3.Color.A = 0;
				}
				else if (i == ArcSpriteSegments - 1)
				{
					quad.V2.Color.A = 0;
					quad.V4.Color.A = 0;
				}

				quads[i] = quad;
			}

			// The GPU array is built once per rules object and shared by every ArcShieldEffect
			// created from it.
			ArcQuads = App.Graphics.CreateGraphicsArray(quads);
		}

		public override SimEffect CreateGameEffect(EffectParameters parameters)
		{
			return new ArcShieldEffect(this, parameters);
		}
	}
}
