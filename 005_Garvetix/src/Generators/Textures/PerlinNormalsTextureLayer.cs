/*
 * Supplies its normals base class with a height per pixel: 2D Perlin noise at the pixel's
 * normalized position, adjusted by EdgeEffects. It needs no custom data, so the type argument is
 * object and customData is ignored.
 */
namespace Garvetix.Generators.Textures;

using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Generation;
using Halfling.Performance;
using Halfling.Serialization;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PerlinNormals")]
[ReflectiveEditing(Explicit = true)]
class PerlinNormalsTextureLayer : BaseNormalsTextureLayer<object>
{
	[Serialize(ReadContentOnly = true)]
	[Editable]
	public PerlinNoise2D PerlinNoise { get; } = new()
	{
		GridSize = new Vector2(4, 4),
	};

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoiseEdgeEffects EdgeEffects { get; } = new();

	protected override float GetHeight(int x, int y, IntVector2 textureSize, uint seed, object? customData)
	{
		var u = (float)x / textureSize.X;
		var v = (float)y / textureSize.Y;
		var h = this.PerlinNoise.GetValue(u, v, seed);
		this.EdgeEffects.ModifyValue(ref h, u, v);
		return h;
	}
}
