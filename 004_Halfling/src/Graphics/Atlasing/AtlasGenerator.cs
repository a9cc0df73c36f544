/*
 * Packs a set of texture images into one atlas image. AtlasUtil.ComputeAtlasRects places each
 * image, fills the caller's resultRects with a destination rectangle per image and reports the
 * atlas size. A blank B8G8R8A8 image of that size then receives a copy of every image at its
 * rectangle, and post-processing runs last. CreateAtlasTexture wraps this: it takes the
 * power-of-two rule from the current graphics device and uploads the result as a texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;

namespace Halfling.Graphics.Atlasing;

public static class AtlasGenerator
{
	#region Methods
	public static Texture? CreateAtlasTexture(IEnumerable<TextureData> textureDatas, IntVector2 maxSize, int padding, ICollection<KeyValuePair<TextureData, IntRect>> resultRects,
		PostProcessParams postProcessParams, TextureSampleMode sampleMode = TextureSampleMode.Linear, TextureUVMode uMode = TextureUVMode.Clamp, TextureUVMode vMode = TextureUVMode.Clamp,
		PerformanceMode perfMode = PerformanceMode.Immutable)
	{
		// The using block disposes the intermediate CPU-side atlas data once it has been uploaded;
		// a null result falls through to return null.
		using(var atlasData = CreateAtlasTextureData(textureDatas, maxSize, App.Graphics.Capabilities.RequiresPowerOf2Textures, padding, resultRects, postProcessParams))
		{
			if(atlasData is null) return null;
			return App.Graphics.Textures.Create(atlasData, sampleMode, uMode, vMode, perfMode);
		}
	}

	public static TextureData? CreateAtlasTextureData(IEnumerable<TextureData> textureDatas, IntVector2 maxSize, bool powerOf2, int padding,
		ICollection<KeyValuePair<TextureData, IntRect>> resultRects, PostProcessParams postProcessParams)
	{
		if(textureDatas is null) throw new ArgumentNullException(nameof(textureDatas));
		if(resultRects is null) throw new ArgumentNullException(nameof(resultRects));
		// Must start empty, since the packer adds one entry per input image.
		if(resultRects.Count > 0) throw new ArgumentException($"The specified {nameof(resultRects)} collection must not contain any initial items.", nameof(resultRects));

		var sizes = textureDatas.Select(t => new KeyValuePair<TextureData, IntVector2>(t, t.PixelSize));

		//Try to compute the atlas rects:
		if(AtlasUtil.ComputeAtlasRects(sizes, maxSize, powerOf2, padding, resultRects, out IntVector2 newTexturePixelSize))
		{
			// A single mip level is enough because every source image is copied only into level 0.
			var atlasData = TextureData.CreateEmpty(newTexturePixelSize, 1, TextureFormat.B8G8R8A8);

			//Copy all the sub-textures into the final atlas texture:
			foreach(var (data, destRect) in resultRects)
				data.CopyTo(new IntRect(IntVector2.Zero, destRect.Size), atlasData, destRect.Location);

			atlasData.ApplyPostProcessParams(postProcessParams);
			return atlasData;
		}

		// Null means the images could not be packed within maxSize.
		return null;
	}
	#endregion
}
