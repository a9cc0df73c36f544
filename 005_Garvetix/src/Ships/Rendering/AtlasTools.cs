using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Atlasing;

namespace Garvetix.Ships.Rendering
{
	/// <summary>
	/// Packs the images of <see cref="AtlasSprite"/>s into atlas textures and tells each sprite where
	/// it went (<see cref="AtlasSprite.SubLayerIndex"/>, <see cref="AtlasSprite.UVRect"/>). A sprite's
	/// image file is found from the data folder when its path is not rooted; each file is loaded once.
	/// </summary>
	static class AtlasTools
	{
		/// <summary>
		/// Pixels left between two images of an atlas.
		/// </summary>
		const int PADDING = 2;

		/// <summary>
		/// The atlas textures of <paramref name="sprites"/>: as many as it takes to fit every image
		/// within the largest texture the graphics allow. No sprites give no textures.
		/// </summary>
		public static Texture[] BuildAtlases(IEnumerable<AtlasSprite> sprites, AtlasTextureParams atlasParams)
			=> BuildAtlases(sprites, atlasParams, frames: true);

		/// <summary>
		/// The single atlas texture of <paramref name="sprites"/> (<paramref name="rgbaTexture"/>,
		/// null when there are no sprites), for materials that take one texture; with
		/// <paramref name="frames"/> a sprite's UV rect is its first frame, otherwise its whole
		/// image. The sprites carry no normal-map images, so the normals atlases
		/// (<paramref name="normalsXYTexture"/>, <paramref name="normalsZATexture"/>) stay null.
		/// Sprites that do not fit in one texture throw.
		/// </summary>
		public static void BuildAtlas(IEnumerable<AtlasSprite> sprites, AtlasTextureParams atlasParams, bool frames,
			out Texture rgbaTexture, out Texture normalsXYTexture, out Texture normalsZATexture)
		{
			Texture[] textures = BuildAtlases(sprites, atlasParams, frames);
			if (textures.Length > 1)
			{
				foreach (Texture texture in textures)
					texture.Dispose();
				throw new InvalidOperationException("The sprites do not fit in one atlas texture.");
			}
			rgbaTexture = textures.Length == 1 ? textures[0] : null;
			normalsXYTexture = null;
			normalsZATexture = null;
		}

		static Texture[] BuildAtlases(IEnumerable<AtlasSprite> sprites, AtlasTextureParams atlasParams, bool frames)
		{
			if (sprites == null) throw new ArgumentNullException(nameof(sprites));
			if (atlasParams == null) throw new ArgumentNullException(nameof(atlasParams));

			// Copies of a sprite share one placement, so each placement is packed once.
			var placed = sprites.Where(s => s.Data != null).GroupBy(s => s.Data).Select(g => g.First()).ToList();
			if (placed.Count == 0)
				return Array.Empty<Texture>();

			var images = new Dictionary<string, TextureData>(StringComparer.Ordinal);
			try
			{
				foreach (AtlasSprite sprite in placed)
				{
					if (!images.ContainsKey(sprite.Texture))
						images.Add(sprite.Texture, TextureData.LoadFrom(ResolvePath(sprite.Texture)));
				}

				var textures = new List<Texture>();
				var remaining = images.Values.ToList();
				var rectsByImage = new Dictionary<TextureData, (int SubLayer, IntRect Rect, IntVector2 AtlasSize)>();
				while (remaining.Count > 0)
				{
					// As many images as fit go in each atlas; the rest wait for the next one.
					int count = remaining.Count;
					TextureData atlasData = null;
					var rects = new List<KeyValuePair<TextureData, IntRect>>();
					while (count > 0)
					{
						rects.Clear();
						atlasData = AtlasGenerator.CreateAtlasTextureData(remaining.Take(count), App.Graphics.Capabilities.MaxTextureSize,
							App.Graphics.Capabilities.RequiresPowerOf2Textures, PADDING, rects, new PostProcessParams());
						if (atlasData != null)
							break;
						count = count == 1 ? 0 : count / 2;
					}
					if (atlasData == null)
						throw new InvalidOperationException($"The image '{images.First(kv => kv.Value == remaining[0]).Key}' is too large for an atlas.");

					using (atlasData)
					{
						textures.Add(App.Graphics.Textures.Create(atlasData, atlasParams.GetSampleMode(), TextureUVMode.Clamp, TextureUVMode.Clamp, PerformanceMode.Immutable));
						foreach (var (image, rect) in rects)
							rectsByImage.Add(image, (textures.Count - 1, rect, atlasData.PixelSize));
					}
					remaining.RemoveRange(0, count);
				}

				// A sprite's UV rect is its first frame (the frames lie side by side in its image),
				// or its whole image without frames.
				foreach (AtlasSprite sprite in placed)
				{
					var (subLayer, rect, atlasSize) = rectsByImage[images[sprite.Texture]];
					float frameWidth = frames ? (float)rect.Width / sprite.Frames : rect.Width;
					var uvRect = new Rect(
						(float)rect.Left / atlasSize.X, (float)rect.Top / atlasSize.Y,
						frameWidth / atlasSize.X, (float)rect.Height / atlasSize.Y);
					sprite.SetPlacement(subLayer, uvRect, new Vector2(rect.Width, rect.Height));
				}
				return textures.ToArray();
			}
			finally
			{
				foreach (TextureData image in images.Values)
					image.Dispose();
			}
		}

		static string ResolvePath(string texture) =>
			Path.IsPathRooted(texture) ? texture : Path.Combine(Paths.DataFolder.ToString(), texture);
	}
}
