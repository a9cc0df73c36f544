/*
 * Settings for halo layers: thickness and animation values, the default halo material, and a
 * generator emptied down to a white base color.
 */
using System.Threading;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "HaloGenerator")]
[ReflectiveEditing(Explicit = true)]
internal class PlanetHaloGeneratorLayerRules: PlanetTextureGeneratorLayerRules
	{
		[Serialize(Optional = true)]
		[Editable]
		public float OuterThickness { get; set; } = 0.1f;
		
		[Serialize(Optional = true)]
		[Editable]
		public float InnerThickness { get; set; } = 0.1f;
		
		[Serialize(Optional = true)]
		[Editable]
		public float AnimateSpeed { get; set; } = 1;

		/// <summary>
		/// Runs after the base constructors, so it replaces the planet material and the Perlin
		/// layer they set up, leaving only a white base color. If planet rules aren't loaded, the
		/// material stays null.
		/// </summary>
		public PlanetHaloGeneratorLayerRules()
		{
			Material = GameApp.Rules.Planets != null
				? new Material(GameApp.Rules.Planets.DefaultHaloMaterial)
				: null;
			Generator.Layers.Clear();
			Generator.BaseColor = IntColor.White;
		}

		protected override PlanetLayer CreatePlanetLayerImpl
		(
			IntVector2 planetPixelSize,
			uint seed,
			CancellationToken cancellationToken,
			bool multithreaded,
			TextureSampleMode? overrideSampleMode
		)
		{
			// Overriding here skips the base class doubling X, so the halo texture is only as wide
			// as the planet.
			return new PlanetHaloGeneratorLayer(this, planetPixelSize, seed, cancellationToken, multithreaded, overrideSampleMode);
		}
	}
