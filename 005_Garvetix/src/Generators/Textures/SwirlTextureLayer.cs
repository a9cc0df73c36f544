/*
 * Decal layer whose decals are Rect values, shaped by SwirlAmount and SwirlExponent, with
 * SwirlExponent defaulting to 1.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using System;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Swirls")]
[ReflectiveEditing(Explicit = true)]
internal partial class SwirlTextureLayer : BaseDecalsTextureLayer<Rect>
{
	#region Lifecycle

	public SwirlTextureLayer()
	{
		SwirlExponent = 1.0f;
	}

	#endregion

	#region BaseDecalTextureLayer<Rect> Members

	/// <summary>
	/// ThreadStatic gives each thread its own copy, so layers applying decals on separate threads
	/// do not overwrite each other's.
	/// </summary>
	[ThreadStatic]
	private static TextureData s_copiedData;

	protected override void ApplyDecal(Rand rand, TextureData td, UnmanagedFast2DArray<byte> clippingMask, Vector2 loc)
	{
		// The clone holds td as it was before this decal, and it is disposed and cleared once
		// base.ApplyDecal returns.
		s_copiedData = td.Clone();
		base.ApplyDecal(rand, td, clippingMask, loc);
		s_copiedData.Dispose();
		s_copiedData = null;
	}

	[Serialize(Optional = true)]
	[Editable]
	public float SwirlAmount { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public float SwirlExponent { get; set; }

	#endregion
}
