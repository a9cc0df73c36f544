using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Halfling.Geometry;
using Halfling.IO;
using Halfling.Performance;

namespace Halfling.Graphics {
	public abstract partial class TextureFactory {
		/// <summary>
		/// Creates a <see cref="Texture"/> from pixel data, which the texture copies (the caller
		/// keeps <paramref name="data"/> and disposes it). The data's mip levels are used as they
		/// are and nothing is processed.
		/// </summary>
		/// <param name="sourceSize">The size of the image within the data; by default the whole data.
		/// Data padded to a power of two passes the size of the image before padding.</param>
		public Texture Create(TextureData data, TextureSampleMode sampleMode = TextureSampleMode.Linear, TextureUVMode uMode = TextureUVMode.Clamp,
			TextureUVMode vMode = TextureUVMode.Clamp, PerformanceMode performanceMode = PerformanceMode.Immutable, IntVector2? sourceSize = null) {
			if(data == null) { throw new ArgumentNullException(nameof(data)); }
			if(!Enum.IsDefined(typeof(TextureSampleMode), sampleMode)) { throw new InvalidEnumArgumentException(nameof(sampleMode), (int)sampleMode, typeof(TextureSampleMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), uMode)) { throw new InvalidEnumArgumentException(nameof(uMode), (int)uMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(TextureUVMode), vMode)) { throw new InvalidEnumArgumentException(nameof(vMode), (int)vMode, typeof(TextureUVMode)); }
			if(!Enum.IsDefined(typeof(PerformanceMode), performanceMode)) { throw new InvalidEnumArgumentException(nameof(performanceMode), (int)performanceMode, typeof(PerformanceMode)); }
			Texture t = CreateTexture(data, false, new Texture.CreationParameters(null), sampleMode, uMode, vMode, performanceMode, sourceSize ?? data.PixelSize);
			lock(_textures) { _textures.Add(t); }
			return t;
		}
		/// <summary>
		/// Creates a <see cref="Texture"/> from an image (PNG, JPEG, BMP...) read from a stream, with
		/// the same processing as <see cref="Load"/>. No file path is recorded.
		/// </summary>
		public Texture Load(Stream stream, TextureSampleMode sampleMode = TextureSampleMode.Linear, TextureUVMode uMode = TextureUVMode.Clamp,
			TextureUVMode vMode = TextureUVMode.Clamp, int mipLevels = 0, IntColor colorKey = default(IntColor), bool fixTransparentColors = false,
			bool preMultiplyByAlpha = false, PerformanceMode perfMode = PerformanceMode.Immutable) {
			if(stream == null) { throw new ArgumentNullException(nameof(stream)); }
			return CreateFromData(TextureData.LoadFrom(stream), null, sampleMode, uMode, vMode, mipLevels, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode);
		}
		/// <summary>
		/// Makes the platform's texture.
		/// </summary>
		/// <param name="data">The pixels, with every mip level the texture has.</param>
		/// <param name="ownsData">True hands <paramref name="data"/> to the texture; false means the texture copies it.</param>
		/// <param name="sourceSize">The size of the image within the data.</param>
		protected abstract Texture CreateTexture(TextureData data, bool ownsData, Texture.CreationParameters createParams, TextureSampleMode sampleMode, TextureUVMode uMode,
			TextureUVMode vMode, PerformanceMode perfMode, IntVector2 sourceSize);
		/// <summary>
		/// True when the device takes only textures whose sides are powers of two; loaded images are
		/// then padded.
		/// </summary>
		protected abstract bool RequirePow2Textures();
		/// <summary>
		/// Processes decoded pixels (which this takes over) as the load options ask, in this order:
		/// the color key, the transparent color fix, premultiplying by alpha, padding to a power of two
		/// when the device needs it, and the mip levels. Then creates and keeps the texture.
		/// </summary>
		private Texture CreateFromData(TextureData data, AbsolutePath filepath, TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode,
			int mipLevels, IntColor colorKey, bool fixTransparentColors, bool preMultiplyByAlpha, PerformanceMode perfMode) {
			IntVector2 sourceSize = data.PixelSize;
			try {
				if(colorKey != IntColor.Zero) { ApplyColorKey(data, colorKey); }
				if(fixTransparentColors) { FixTransparentColors(data); }
				if(preMultiplyByAlpha) { PreMultiplyByAlpha(data); }
				if(RequirePow2Textures()) { data.MakePowerOf2(); }
				// A count of 0 asks for the full chain of the (possibly padded) size.
				int maxMipLevels = TextureData.CalculateMaxMipmapLevels(data.PixelSize);
				if(mipLevels <= 0 || mipLevels > maxMipLevels) { mipLevels = maxMipLevels; }
				if(mipLevels != data.MipLevels) {
					var withMips = new TextureData(data.PixelSize, mipLevels, data.Format);
					data.GetMipLevelData(0, out IntPtr src, out IntVector2 size, out _, out int srcPitch);
					withMips.GetMipLevelData(0, out IntPtr dst, out _, out _, out int dstPitch);
					TextureData.CopyRect(src, srcPitch, new IntRect(IntVector2.Zero, size), dst, dstPitch, IntVector2.Zero);
					withMips.CreateMipmaps();
					data.Dispose();
					data = withMips;
				}
			} catch {
				data.Dispose();
				throw;
			}
			Texture t = CreateTexture(data, true, new Texture.CreationParameters(filepath, colorKey, fixTransparentColors, preMultiplyByAlpha),
				sampleMode, uMode, vMode, perfMode, sourceSize);
			lock(_textures) { _textures.Add(t); }
			return t;
		}
		private static void ApplyColorKey(TextureData data, IntColor colorKey) {
			for(int y = 0; y < data.PixelSize.Y; y++) {
				for(int x = 0; x < data.PixelSize.X; x++) {
					if(data[x, y] == colorKey) { data[x, y] = IntColor.Zero; }
				}
			}
		}
		/// <summary>
		/// Gives each fully transparent pixel the color channels of the nearest pixel that is not
		/// (searching outwards a step at a time), keeping its alpha at 0, so filtering at the edges of
		/// shapes does not bleed in black.
		/// </summary>
		private static void FixTransparentColors(TextureData data) {
			var size = data.PixelSize;
			var done = new bool[size.X, size.Y];
			var queue = new Queue<IntVector2>();
			for(int y = 0; y < size.Y; y++) {
				for(int x = 0; x < size.X; x++) {
					if(data[x, y].A != 0) {
						done[x, y] = true;
						queue.Enqueue(new IntVector2(x, y));
					}
				}
			}
			while(queue.Count > 0) {
				var p = queue.Dequeue();
				var from = data[p.X, p.Y];
				for(int i = 0; i < 4; i++) {
					int nx = p.X + (i == 0 ? 1 : i == 1 ? -1 : 0);
					int ny = p.Y + (i == 2 ? 1 : i == 3 ? -1 : 0);
					if(nx < 0 || ny < 0 || nx >= size.X || ny >= size.Y || done[nx, ny]) { continue; }
					done[nx, ny] = true;
					data[nx, ny] = new IntColor(from.R, from.G, from.B, 0);
					queue.Enqueue(new IntVector2(nx, ny));
				}
			}
		}
		private static void PreMultiplyByAlpha(TextureData data) {
			for(int y = 0; y < data.PixelSize.Y; y++) {
				for(int x = 0; x < data.PixelSize.X; x++) {
					var c = data[x, y];
					data[x, y] = new IntColor((byte)(c.R * c.A / 255), (byte)(c.G * c.A / 255), (byte)(c.B * c.A / 255), c.A);
				}
			}
		}
		private static TextureData ToTextureData(Bitmap bmp) {
			var data = new TextureData(bmp.Width, bmp.Height, 1, TextureFormat.Color);
			// 32bpp ARGB is laid out B, G, R, A in memory, as the pixels of the data are.
			BitmapData locked = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try {
				data.GetMipLevelData(0, out IntPtr dst, out _, out _, out int dstPitch);
				TextureData.CopyRect(locked.Scan0, locked.Stride, new IntRect(0, 0, bmp.Width, bmp.Height), dst, dstPitch, IntVector2.Zero);
			} finally {
				bmp.UnlockBits(locked);
			}
			return data;
		}
		private static TextureData ToTextureData(Fast2DArray<IntColor> array) {
			var data = new TextureData(array.Width, array.Height, 1, TextureFormat.Color);
			for(int y = 0; y < array.Height; y++) {
				for(int x = 0; x < array.Width; x++) {
					data[x, y] = array[x, y];
				}
			}
			return data;
		}
	}
}
