using System;
using System.Drawing;
using System.Drawing.Imaging;

using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// A bitmap lock.
	/// </summary>
	public unsafe partial class BitmapLock : IDisposable
	{
		private Bitmap? _bmp;
		private BitmapData? _data;

		/// <summary>
		/// The width of the bitmap.
		/// </summary>
		public int Width => _bmp!.Width;
		/// <summary>
		/// The height of the bitmap.
		/// </summary>
		public int Height => _bmp!.Height;

		/// <summary>
		/// Accesses the data of the bitmap.
		/// </summary>
		public IntColor this[int x, int y]
		{
			// The pointer is only meaningful while locked. After Unlock, _data is null.
			get => *GetPointer(x, y);
			set => *GetPointer(x, y) = value;
		}
		/// <summary>
		/// Accesses the data of the bitmap.
		/// </summary>
		public IntColor this[IntVector2 pixel]
		{
			get => *GetPointer(pixel);
			set => *GetPointer(pixel) = value;
		}

		/// <summary>
		/// The pointer to the data in memory.
		/// </summary>
		public IntPtr Pointer => _data!.Scan0;
		/// <summary>
		/// The stride, or amount of bytes from one pixel row to the next.
		/// </summary>
		public int Stride => _data!.Stride;

		private BitmapLock(Bitmap bmp, ImageLockMode flags)
		{
			_bmp = bmp;
			// The whole bitmap is always locked as 32bpp ARGB whatever its own format, so GDI+
			// converts if needed. The indexers and CopyRect rely on this layout of four bytes per
			// pixel.
			_data = _bmp.LockBits(new Rectangle(0, 0, _bmp.Width, _bmp.Height), flags, PixelFormat.Format32bppArgb);
		}

		/// <summary>
		/// Copies the entire content of this bitmap to another bitmap.
		/// </summary>
		/// <param name="dest">The lock on the destination bitmap.</param>
		/// <param name="destLocation">The point at which to copy the entire bitmap content to.</param>
		public void CopyTo(BitmapLock dest, IntVector2 destLocation = default)
		{
			CopyTo(new IntRect(0, 0, Width, Height), dest, destLocation);
		}

		/// <summary>
		/// Copies a rectangle from this bitmap to another bitmap.
		/// </summary>
		/// <param name="sourceRect">The rectangle in this bitmap to copy.</param>
		/// <param name="dest">The lock on the destination bitmap.</param>
		/// <param name="destLocation">The point at which to copy the rectangle to.</param>
		public void CopyTo(IntRect sourceRect, BitmapLock dest, IntVector2 destLocation)
		{
			// Both rectangles are validated before the raw pointer copy. For example, a 10x10
			// source placed at (5,5) in a 12x12 destination fails, because it would reach 15.
			if (dest == null)
				throw new ArgumentNullException(nameof(dest));

			var sourceBounds = new IntRect(0, 0, Width, Height);
			if (!sourceBounds.Contains(sourceRect))
				throw new ArgumentOutOfRangeException(nameof(sourceRect));

			var destBounds = new IntRect(0, 0, dest.Width, dest.Height);
			// The copied area keeps the size of the source rectangle and is placed at
			// destLocation.
			var copiedBounds = new IntRect(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
			if (!destBounds.Contains(copiedBounds))
				throw new ArgumentOutOfRangeException(nameof(destLocation));

			TextureData.CopyRect(Pointer, Stride, sourceRect, dest.Pointer, dest.Stride, destLocation);
		}

		/// <summary>
		/// Copies the entire content of this bitmap to a texture data.
		/// </summary>
		/// <param name="dest">The destination texture data.</param>
		/// <param name="destLocation">The point at which to copy the entire bitmap content to.</param>
		public void CopyTo(TextureData dest, IntVector2 destLocation = default)
		{
			CopyTo(new IntRect(0, 0, Width, Height), dest, destLocation, 0);
		}

		/// <summary>
		/// Copies a rectangle from this bitmap to a texture data mip-level.
		/// </summary>
		/// <param name="sourceRect">The rectangle in this bitmap to copy.</param>
		/// <param name="dest">The destination texture data.</param>
		/// <param name="destLocation">The point at which to copy the rectangle to.</param>
		/// <param name="destMipLevel">The mip-level of the texture data to copy to.</param>
		public void CopyTo(IntRect sourceRect, TextureData dest, IntVector2 destLocation, int destMipLevel = 0)
		{
			if (dest == null)
				throw new ArgumentNullException(nameof(dest));

			var sourceBounds = new IntRect(0, 0, Width, Height);
			if (!sourceBounds.Contains(sourceRect))
				throw new ArgumentOutOfRangeException(nameof(sourceRect));

			IntVector2 size = dest.GetPixelSize(destMipLevel);
			var destBounds = new IntRect(0, 0, size.X, size.Y);
			var copiedBounds = new IntRect(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
			if (!destBounds.Contains(copiedBounds))
				throw new ArgumentOutOfRangeException(nameof(destLocation));

			// Uses the row pitch of the mip level instead of width * 4, because rows in texture
			// data may be padded.
			dest.GetMipLevelData(destMipLevel, out IntPtr destPtr, out _, out int _, out int destRowPitch);
			TextureData.CopyRect(Pointer, Stride, sourceRect, destPtr, destRowPitch, destLocation);
		}

		/// <summary>
		/// Copies the entire content of a texture data to this bitmap.
		/// </summary>
		/// <param name="source">The source texture data.</param>
		/// <param name="destLocation">The point at which to copy the entire bitmap content to.</param>
		/// <param name="sourceMipLevel">The mip-level of the texture data to copy from.</param>
		public void CopyFrom(TextureData source, IntVector2 destLocation = default, int sourceMipLevel = 0)
		{
			// Copies the full size of the given mip level, not of mip level 0.
			CopyFrom(source, new IntRect(IntVector2.Zero, source.GetPixelSize(sourceMipLevel)), destLocation, sourceMipLevel);
		}

		/// <summary>
		/// Copies a rectangle from a texture data mip-level to this bitmap.
		/// </summary>
		/// <param name="source">The source texture data.</param>
		/// <param name="sourceRect">The rectangle in the source texture data mip-level to copy.</param>
		/// <param name="destLocation">The point in this bitmap at which to copy the rectangle to.</param>
		/// <param name="sourceMipLevel">The mip-level of the texture data to copy from.</param>
		public void CopyFrom(TextureData source, IntRect sourceRect, IntVector2 destLocation, int sourceMipLevel = 0)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			IntVector2 size = source.GetPixelSize(sourceMipLevel);
			var sourceBounds = new IntRect(0, 0, size.X, size.Y);
			if (!sourceBounds.Contains(sourceRect))
				throw new ArgumentOutOfRangeException(nameof(sourceRect));

			var destBounds = new IntRect(0, 0, Width, Height);
			var copiedBounds = new IntRect(destLocation.X, destLocation.Y, sourceRect.Width, sourceRect.Height);
			if (!destBounds.Contains(copiedBounds))
				throw new ArgumentOutOfRangeException(nameof(destLocation));

			source.GetMipLevelData(sourceMipLevel, out IntPtr sourcePtr, out _, out int _, out int sourceRowPitch);
			TextureData.CopyRect(sourcePtr, sourceRowPitch, sourceRect, Pointer, Stride, destLocation);
		}

		/// <summary>
		/// Unlocks the bitmap.
		/// </summary>
		public void Unlock()
		{
			// Must be called exactly once. Afterwards both fields are null, so any further access,
			// or a second Unlock, fails on the null dereference.
			_bmp!.UnlockBits(_data!);
			_bmp = null;
			_data = null;
		}

		/// <summary>
		/// Implemented explicitly so that a using block unlocks the bitmap.
		/// </summary>
		void IDisposable.Dispose()
		{
			Unlock();
		}

		/// <summary>
		/// Locks a bitmap.
		/// </summary>
		/// <param name="bmp">The bitmap to lock.</param>
		/// <param name="flags">The flags.</param>
		/// <returns>The lock.</returns>
		public static BitmapLock LockBitmap(Bitmap bmp, ImageLockMode flags)
		{
			// A null bitmap is rejected before any lock is attempted.
			if (bmp == null)
				throw new ArgumentNullException(nameof(bmp));

			return new BitmapLock(bmp, flags);
		}
	}
}
