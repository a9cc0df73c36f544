/*
 * Feeds named heightmaps into texture layers. One layer gives sampled heights to a value-map base
 * class, the other gives the same samples to a normals base class as heights. Both look up their
 * grid by HeightMapName in the dictionary passed to GetCustomData and share SampleHeight, so they
 * sample identically.
 */
namespace Garvetix.Generators.Textures;

using System.Collections.Generic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using static Halfling.Mathx;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Heightmap")]
[ReflectiveEditing(Explicit = true)]
class HeightMapTextureLayer : BaseValueMapTextureLayer<Fast2DArray<float>>
{
	public HeightMapTextureLayer() { }

	[GenericConstructor]
	public HeightMapTextureLayer(GenericSerialReader reader, ProgressTracker pt)
		: base(reader, pt) { }

	[Serialize(Optional = true)]
	[Editable(MultiLine = false)]
	public string HeightMapName { get; set; } = "";

	[Serialize(Optional = true)]
	[Editable]
	public float HeightExponent = 1f;

	protected override Fast2DArray<float>? GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		// A missing dictionary and an unknown name both give null rather than throwing.
		if (heightmaps is not null && heightmaps.TryGetValue(this.HeightMapName, out var heightmap))
			return heightmap;

		return null;
	}

	protected override float GetValue(int x, int y, IntVector2 textureSize, uint seed, Fast2DArray<float> customData)
		=> SampleHeight(customData, x, y, textureSize, HeightExponent);

	/// <summary>
	/// The heightmap's value at the texture pixel (the nearest cell when the sizes differ), raised
	/// to <paramref name="exponent"/> (the sign kept); 0 without a heightmap.
	/// </summary>
	internal static float SampleHeight(Fast2DArray<float>? heightmap, int x, int y, IntVector2 textureSize, float exponent)
	{
		if (heightmap is null || heightmap.Width == 0 || heightmap.Height == 0)
			return 0;

		// Nearest-cell scaling: with a 256-wide heightmap and a 1024-wide texture, x = 1000 maps
		// to 1000 * 256 / 1024 = 250. The product is taken in long so large sizes do not overflow
		// int, and the clamp keeps the index inside the grid.
		var hx = Mathx.Clamp((int)((long)x * heightmap.Width / textureSize.X), 0, heightmap.Width - 1);
		var hy = Mathx.Clamp((int)((long)y * heightmap.Height / textureSize.Y), 0, heightmap.Height - 1);
		var h = heightmap[hx, hy];
		// Raising the magnitude and restoring the sign keeps negative heights negative, so -0.5
		// with exponent 2 gives -0.25. An exponent of exactly 1 skips Pow.
		return exponent == 1f ? h : Mathx.Sign(h) * Mathx.Pow(Mathx.Abs(h), exponent);
	}
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "HeightmapToNormals")]
[ReflectiveEditing(Explicit = true)]
class HeightMapToNormalsTextureLayer : BaseNormalsTextureLayer<Fast2DArray<float>>
{
	[Serialize(Optional = true)]
	[Editable(MultiLine = false)]
	public string HeightMapName { get; set; } = "";

	[Serialize(Optional = true)]
	[Editable]
	public float HeightExponent = 1f;

	protected override Fast2DArray<float>? GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		if (heightmaps is not null && heightmaps.TryGetValue(this.HeightMapName, out var heightmap))
			return heightmap;

		return null;
	}

	protected override float GetHeight(int x, int y, IntVector2 textureSize, uint seed, Fast2DArray<float> customData)
		=> HeightMapTextureLayer.SampleHeight(customData, x, y, textureSize, HeightExponent);
}
