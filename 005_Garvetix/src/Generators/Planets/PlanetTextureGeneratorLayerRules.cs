/*
 * Settings for a texture-generated layer: the generator and its material, with a Perlin noise grid
 * set up for a 2:1 texture. Creating a layer doubles the planet's width.
 */
using System.Threading;
using Garvetix.Generators.Textures;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;

namespace Garvetix.Generators.Planets;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TextureGenerator")]
[ReflectiveEditing(Explicit = true)]
internal class PlanetTextureGeneratorLayerRules: PlanetLayerRules
	{
		[Serialize(ReadContentOnly = true)]
		[Editable]
		public TextureGenerator Generator { get; } = new TextureGenerator();

		[Serialize]
		[Editable]
		public Material Material { get; set; } = GameApp.Rules.Planets != null
			? new Material(GameApp.Rules.Planets.DefaultPlanetMaterial)
			: null;

		public PlanetTextureGeneratorLayerRules()
		{
			// Assumes the new generator's first layer is Perlin noise; the cast throws otherwise.
			var noise = (PerlinTextureLayer)Generator.Layers[0];
			noise.PerlinNoise.GridSize = new Vector2(8, 4);
			noise.PerlinNoise.Repeat = new IntVector2(8, 0);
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
			// Makes the texture twice as wide as tall, so 64×64 becomes 128×64, the same 2:1 shape
			// as the 8×4 noise grid.
			planetPixelSize.X *= 2;
			return new PlanetTextureGeneratorLayer(this, planetPixelSize, seed, cancellationToken, multithreaded, overrideSampleMode);
		}
	}
