/*
 * Draws a layer from a texture generated by its rules. The constructor generates the texture,
 * wraps it horizontally, applies any sample-mode override and binds it to a copy of the rules'
 * material. SetMaterial sets the base shader values and then this material, and Dispose frees the
 * texture.
 */
using System.Threading;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;

namespace Garvetix.Generators.Planets;

internal class PlanetTextureGeneratorLayer: PlanetLayer

	{
		protected Texture _tex;
		protected readonly Material _mat;

		public PlanetTextureGeneratorLayerRules Rules => (PlanetTextureGeneratorLayerRules)base.Rules;

		public PlanetTextureGeneratorLayer
			(
				PlanetTextureGeneratorLayerRules rules,
				IntVector2 textureSize,
				uint seed,
				CancellationToken cancellationToken,
				bool multithreaded,
				TextureSampleMode? overrideSampleMode
			)
			: base(rules, seed)
		{
			_tex = rules.Generator.Generate(textureSize, seed, cancellationToken, multithreaded);
			
			// On cancellation _mat stays null, and such a layer is disposed instead of drawn.
			if (cancellationToken.IsCancellationRequested)
				return;
			
			_tex.UMode = TextureUVMode.Wrap;
			if (overrideSampleMode.HasValue)
				_tex.SampleMode = overrideSampleMode.Value;
			_mat = new Material(rules.Material);
			_mat.Texture = _tex;
		}

		public override void Dispose()
		{
			base.Dispose();
			
			// Null-checked and then cleared, so a second Dispose does nothing.
			_tex?.Dispose();
			_tex = null;
		}

		protected override void SetMaterial(float planetSpin)
		{
			base.SetMaterial(planetSpin);

			App.Graphics.SetToMaterial(_mat);
		}
	}
