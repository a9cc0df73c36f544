/*
 * Decal layer whose decals are image files. Each decal picks one of DecalFiles at random, loads it
 * through a process-wide cache, and pairs it with a tint drawn from the HSVA ranges. GetDecalColor
 * then samples the image by nearest pixel and multiplies it by that tint.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.IO;
using Halfling.Random;
using Halfling.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Decals")]
[ReflectiveEditing(Explicit = true)]
internal partial class DecalsTextureLayer : BaseDecalsTextureLayer<DecalsTextureLayer.DecalInfo>
{
	#region Serializable Members

	/// <summary>
	/// Lacks Editable, so with explicit reflective editing it is loaded from data but not shown in
	/// the editor.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	public List<AbsolutePath> DecalFiles { get; } = new();

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> Hue { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> Sat { get; set; }

	/// <summary>
	/// Value and alpha default to 1, so an unset range keeps the tint at full brightness and
	/// opacity.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public Range<float> Val { get; set; } = 1f;

	[Serialize(Optional = true)]
	[Editable]
	public Range<float> Alpha { get; set; } = 1f;

	#endregion

	#region BaseDecalTextureLayer<DecalInfo> Members

	protected override DecalInfo GetDecal(Vector2 loc, Vector2 scale, TextureData td, Rand rand)
	{
		var path = rand.SelectElement(DecalFiles);
		var decalData = LoadDecal(path);
		var baseColor = Color.FromHSVA(
			Mathx.Wrap(rand.Single(Hue), 360.0f),
			Mathx.Clamp01(rand.Single(Sat)),
			Mathx.Clamp01(rand.Single(Val)),
			Mathx.Clamp01(rand.Single(Alpha)));
		return new DecalInfo(decalData, baseColor);
	}

	/// <summary>
	/// Static and keyed by path, so every instance and thread shares one loaded TextureData per
	/// file, and the shown code never removes entries. GetOrAdd may run the loader more than once
	/// for a path under contention but keeps only one result.
	/// </summary>
	private static readonly ConcurrentDictionary<AbsolutePath, TextureData> s_decalsCache = new();
	private static TextureData LoadDecal(AbsolutePath path)
	{
		return s_decalsCache.GetOrAdd(path, p => TextureData.LoadFrom((string)p));
	}

	/// <summary>
	/// The decal image stretched over the decal's rect (nearest pixel), tinted by its colour.
	/// </summary>
	protected override Color GetDecalColor(DecalInfo decal, float decalU, float decalV,
		TextureData td, int tdX, int tdY, Rand rand)
	{
		var size = decal.Decal.PixelSize;
		// The clamp covers decalU = 1, where a 64-pixel-wide image gives index 64, which is pulled
		// back to 63.
		var x = Mathx.Clamp((int)(decalU * size.X), 0, size.X - 1);
		var y = Mathx.Clamp((int)(decalV * size.Y), 0, size.Y - 1);
		return (Color)decal.Decal[x, y, 0] * decal.BaseColor;
	}

	#endregion

	#region Types

	public struct DecalInfo
	{
		public TextureData Decal;
		public Color BaseColor;

		public DecalInfo(TextureData decal, Color baseColor)
		{
			Decal = decal;
			BaseColor = baseColor;
		}
	}

	#endregion
}
