using System;

using Halfling.Geometry;
using Halfling.IO;

namespace Halfling.Graphics;

/// <summary>
/// An image on the graphics device, made by a <see cref="TextureFactory"/>. A texture is also a
/// material of its own: the default shader drawing it white with alpha blending; and a sprite of
/// its own: its whole source image, white, at its source size.
/// </summary>
public abstract class Texture : IDisposable, ISprite
{
	/// <summary>
	/// What a texture was made from. A texture loaded from a file keeps its path, so it can be
	/// written back as that path.
	/// </summary>
	public class CreationParameters : IEquatable<CreationParameters>
	{
		/// <summary>
		/// The image file the texture was loaded from, or null.
		/// </summary>
		public AbsolutePath? FilePath { get; }
		/// <summary>
		/// The color made fully transparent on loading.
		/// </summary>
		public IntColor ColorKey { get; }
		public bool FixTransparentColors { get; }
		public bool PreMultiplyByAlpha { get; }

		public CreationParameters(AbsolutePath? filePath, IntColor colorKey = default, bool fixTransparentColors = false, bool preMultiplyByAlpha = false)
		{
			FilePath = filePath;
			ColorKey = colorKey;
			FixTransparentColors = fixTransparentColors;
			PreMultiplyByAlpha = preMultiplyByAlpha;
		}

		public bool Equals(CreationParameters? other)
		{
			if(other is null) return false;
			if(ReferenceEquals(this, other)) return true;
			return Equals(FilePath, other.FilePath) && ColorKey == other.ColorKey
				&& FixTransparentColors == other.FixTransparentColors && PreMultiplyByAlpha == other.PreMultiplyByAlpha;
		}

		public override bool Equals(object? obj) => obj is CreationParameters other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(FilePath, ColorKey.GetHashCode(), FixTransparentColors, PreMultiplyByAlpha);
	}

	Shader? IMaterial.Shader => null;
	ShaderConstantCollection? IMaterial.ShaderConstants => null;
	Texture? IMaterial.Texture => this;
	Color IMaterial.Color => Color.White;
	TargetBlendMode IMaterial.TargetBlendMode => TargetBlendMode.AlphaBlend;
	Rect ISprite.UVRect => SourceUVRect;
	Color ISprite.VertexColor => Color.White;
	Vector2 ISprite.Size => new(SourceSize.X, SourceSize.Y);

	public CreationParameters CreateParams { get; }
	public PerformanceMode PerformanceMode { get; }

	/// <summary>
	/// The size of the source image. The texture on the device (<see cref="ActualSize"/>) may be
	/// larger, when the device needs power-of-two sizes; the image then sits at its top left.
	/// </summary>
	public IntVector2 SourceSize { get; protected set; }
	/// <summary>
	/// The size of the image, the same as <see cref="SourceSize"/>.
	/// </summary>
	public IntVector2 Size => SourceSize;
	/// <summary>
	/// The part of the texture's UV space the source image covers: (0, 0, 1, 1) unless the texture
	/// was padded.
	/// </summary>
	public Rect SourceUVRect
	{
		get
		{
			var actual = ActualSize;
			if(actual.X == 0 || actual.Y == 0) return new Rect(0, 0, 1, 1);
			return new Rect(0, 0, (float)SourceSize.X / actual.X, (float)SourceSize.Y / actual.Y);
		}
	}

	public abstract TextureSampleMode SampleMode { get; set; }
	public abstract TextureUVMode UMode { get; set; }
	public abstract TextureUVMode VMode { get; set; }
	/// <summary>
	/// A pixel of a mip level. Not available on immutable textures.
	/// </summary>
	public abstract IntColor this[int x, int y, int mipLevel = 0] { get; set; }
	/// <summary>
	/// The size of the texture on the device.
	/// </summary>
	public abstract IntVector2 ActualSize { get; }
	public abstract int MipLevels { get; }
	public abstract string? DebugName { get; set; }

	protected Texture(CreationParameters createParams, PerformanceMode perfMode, IntVector2 sourceSize)
	{
		CreateParams = createParams ?? throw new ArgumentNullException(nameof(createParams));
		PerformanceMode = perfMode;
		SourceSize = sourceSize;
	}

	/// <summary>
	/// The number of mip levels of a full chain for a size, the number a mip level count of 0 asks for.
	/// </summary>
	public static int GetMipLevelsForSize(IntVector2 size) => TextureData.CalculateMaxMipmapLevels(size);

	/// <summary>
	/// A copy of this texture with another performance mode.
	/// </summary>
	public abstract Texture Clone(PerformanceMode perfMode);
	/// <summary>
	/// Sends changed pixels to the device now rather than at the next draw.
	/// </summary>
	public abstract void UploadHint();
	/// <summary>
	/// A pointer to the pixels of a mip level, valid until the texture changes. Writing through it
	/// needs <paramref name="readOnly"/> false.
	/// </summary>
	public abstract IntPtr GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly);
	public abstract IntVector2 GetMipLevelSize(int mipLevel);
	protected abstract GraphicsManager GetGraphicsManager();

	/// <summary>
	/// The UV rectangle of a pixel rectangle of the source image.
	/// </summary>
	public Rect GetUVRect(Rect pixelRect)
	{
		var actual = ActualSize;
		return new Rect(pixelRect.X / actual.X, pixelRect.Y / actual.Y, pixelRect.Width / actual.X, pixelRect.Height / actual.Y);
	}

	/// <summary>
	/// The pixel rectangle of a UV rectangle: the inverse of <see cref="GetUVRect"/>.
	/// </summary>
	public Rect GetPixelSourceRect(Rect uvRect)
	{
		var actual = ActualSize;
		return new Rect(uvRect.X * actual.X, uvRect.Y * actual.Y, uvRect.Width * actual.X, uvRect.Height * actual.Y);
	}

	/// <summary>
	/// Copies a rectangle of pixel data into mip level 0 of this texture.
	/// </summary>
	/// <param name="source">Data in the <see cref="TextureFormat.Color"/> format.</param>
	/// <param name="sourceRect">The pixels of level 0 of <paramref name="source"/> to copy.</param>
	/// <param name="destLoc">Where the top left pixel of the rectangle goes in this texture.</param>
	public void CopyFrom(TextureData source, IntRect sourceRect, IntVector2 destLoc)
	{
		if(source is null) throw new ArgumentNullException(nameof(source));
		if(source.Format != TextureFormat.Color) throw new NotSupportedException($"Cannot copy {source.Format} data into a texture.");
		if(sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.Right > source.PixelSize.X || sourceRect.Bottom > source.PixelSize.Y)
			throw new ArgumentOutOfRangeException(nameof(sourceRect));
		var size = GetMipLevelSize(0);
		if(destLoc.X < 0 || destLoc.Y < 0 || destLoc.X + sourceRect.Width > size.X || destLoc.Y + sourceRect.Height > size.Y)
			throw new ArgumentOutOfRangeException(nameof(destLoc));

		source.GetMipLevelData(0, out var src, out _, out _, out int srcStride);
		var dst = GetUnsafeTempPointer(0, out int dstStride, false);
		TextureData.CopyRect(src, srcStride, sourceRect, dst, dstStride, destLoc);
	}

	/// <summary>
	/// Copies every mip level into new <see cref="TextureData"/>, which the caller owns.
	/// </summary>
	public unsafe TextureData ToData()
	{
		var data = new TextureData(ActualSize, MipLevels, TextureFormat.Color);
		for(int i = 0; i < MipLevels; i++)
		{
			var size = GetMipLevelSize(i);
			var src = GetUnsafeTempPointer(i, out int srcStride, true);
			data.GetMipLevelData(i, out var dst, out _, out _, out int dstStride);
			TextureData.CopyRect(src, srcStride, new IntRect(IntVector2.Zero, size), dst, dstStride, IntVector2.Zero);
		}

		return data;
	}

	public void Dispose()
	{
		Dispose(true);
	}

	/// <summary>
	/// Unbinds the texture from its graphics manager if it is the current texture, so the manager
	/// never draws with a disposed texture.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if(disposing)
		{
			var gfx = GetGraphicsManager();
			if(gfx is not null && ReferenceEquals(gfx.Texture, this))
			{
				gfx.Texture = null;
			}
		}
	}
}
