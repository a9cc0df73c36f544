/*
 * Draws a ring layer from a texture at the resolution the rules set, with a tilt and angle picked
 * by the seed from the rules' ranges. SetMaterial passes the tilt as a sine and cosine pair to the
 * shader, along with ring width and shadow sizes.
 */
using System.Threading;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;

namespace Garvetix.Generators.Planets;

internal class PlanetRingGeneratorLayer: PlanetTextureGeneratorLayer
	{
		private readonly float _tilt;
		private readonly float _angle;

		public new PlanetRingGeneratorLayerRules Rules => (PlanetRingGeneratorLayerRules)base.Rules;

		public PlanetRingGeneratorLayer
			(
				PlanetRingGeneratorLayerRules rules,
				IntVector2 resolution,
				uint seed,
				CancellationToken cancellationToken,
				bool multithreaded,
				TextureSampleMode? overrideSampleMode
			)
			:base(rules, resolution, seed, cancellationToken, multithreaded, overrideSampleMode)
		{
			// After cancellation the tilt and angle stay 0, and the planet disposes this layer.
			if (cancellationToken.IsCancellationRequested)
				return;
			
			// Uses the same seed as the texture, so a given seed fixes both the ring texture and
			// its tilt.
			var rand = new FastRand(seed);
			
			_tilt = (float)rand.Angle(rules.Tilt);
			_angle = (float)rand.Angle(rules.Angle);
		}

		protected override void SetMaterial(float planetSpin)
		{
			Mathx.SinCos(_tilt, out var sinTilt, out var cosTilt);
			
			base.SetMaterial(planetSpin);
			
			App.Graphics.SetFloat(ShaderConstantIDs.RingWidth, Rules.RingThickness);
			App.Graphics.SetFloat(ShaderConstantIDs.SinTilt, sinTilt);
			App.Graphics.SetFloat(ShaderConstantIDs.CosTilt, cosTilt);
			// Divided by Scale, since the rect is scaled by it; with the defaults, 0.9 / 0.9 = 1.
			App.Graphics.SetFloat(ShaderConstantIDs.ShadowSphereRadius, Rules.ShadowSphereRadius / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.ShadowLightRadius, Rules.Penumbra / Rules.Scale);
		}
	}
