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

/// <summary>
/// Reads its values from a heightmap that callers pass in by name, not from noise.
/// </summary>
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

	/// <summary>
	/// Returns null when no dictionary is given or HeightMapName is not a key in it; how null is
	/// handled is up to the base class.
	/// </summary>
	protected override Fast2DArray<float>? GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		if (heightmaps is not null && heightmaps.TryGetValue(this.HeightMapName, out var heightmap))
			return heightmap;

		return null;
	}
}

/// <summary>
/// Derives normals from a heightmap picked out by HeightMapName.
/// </summary>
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

	/// <summary>
	/// As in HeightMapTextureLayer, a missing dictionary or an unknown name gives null.
	/// </summary>
	protected override Fast2DArray<float>? GetCustomData(IDictionary<string, Fast2DArray<float>>? heightmaps = null)
	{
		if (heightmaps is not null && heightmaps.TryGetValue(this.HeightMapName, out var heightmap))
			return heightmap;

		return null;
	}
}
