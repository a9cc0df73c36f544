/*
 * Draws a halo layer from a generated texture that is 128 pixels tall and as wide as the planet.
 * It passes the halo's widths and animation speed to the shader.
 */
using System.Threading;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Generators.Planets;

internal class PlanetHaloGeneratorLayer: PlanetTextureGeneratorLayer
	{
		public new PlanetHaloGeneratorLayerRules Rules => (PlanetHaloGeneratorLayerRules)base.Rules;

		public PlanetHaloGeneratorLayer
			(
				PlanetHaloGeneratorLayerRules rules,
				IntVector2 planetPixelSize,
				uint seed,
				CancellationToken cancellationToken,
				bool multhreaded,
				TextureSampleMode? overrideSampleMode
			)
			:base(rules, new IntVector2(planetPixelSize.X, 128), seed, cancellationToken, multhreaded, overrideSampleMode)
		{
			// After cancellation the base setup is incomplete, and the planet disposes this layer.
			if (cancellationToken.IsCancellationRequested)
				return;
			
			// These replace any overrideSampleMode the base applied: halos always sample
			// linear-clamped and wrap vertically.
			_tex.VMode = TextureUVMode.Wrap;
			_tex.SampleMode = TextureSampleMode.LinearClamped;
		}

		protected override void SetMaterial(float planetSpin)
		{
			base.SetMaterial(planetSpin);

			// Widths are divided by Scale, since Draw scales the rect by it. For example, 0.1 /
			// 0.9 ≈ 0.111.
			App.Graphics.SetFloat(ShaderConstantIDs.HaloOuterWidth, Rules.OuterThickness / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.HaloInnerWidth, Rules.InnerThickness / Rules.Scale);
			App.Graphics.SetFloat(ShaderConstantIDs.HaloAnimateSpeed, Rules.AnimateSpeed);
		}
	}
