using System.Drawing;
using System.Drawing.Imaging;

using Halfling.Geometry;

namespace Halfling.Graphics.Win32
{
	/// <summary>
	/// Extension methods for interacting with graphics-related Windows classes
	/// as Halfling equivalents.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Locks a Windows bitmap.
		/// </summary>
		/// <param name="bmp">The bitmap.</param>
		/// <param name="flags">The lock flags.</param>
		/// <returns>The lock.</returns>
		public static BitmapLock Lock(this Bitmap bmp, ImageLockMode flags)
		{
			// Validation and locking are delegated to BitmapLock.LockBitmap.
			return BitmapLock.LockBitmap(bmp, flags);
		}

		/// <summary>
		/// Copies the entire content of this bitmap to another bitmap.
		/// </summary>
		/// <param name="source">The source bitmap.</param>
		/// <param name="dest">The destination bitmap.</param>
		/// <param name="destLocation">The point at which to copy the entire bitmap content to.</param>
		public static void CopyTo(this Bitmap source, Bitmap dest, IntVector2 destLocation = default)
		{
			using BitmapLock sourceLock = source.Lock(ImageLockMode.ReadOnly);
			using BitmapLock destLock = dest.Lock(ImageLockMode.WriteOnly);
			// The source is locked read-only and the destination write-only. Both locks are
			// released at the end of the method, even if the copy throws.
			sourceLock.CopyTo(destLock, destLocation);
		}

		/// <summary>
		/// Copies a rectangle from this bitmap to another bitmap.
		/// </summary>
		/// <param name="source">The source bitmap.</param>
		/// <param name="sourceRect">The rectangle in this bitmap to copy.</param>
		/// <param name="dest">The destination bitmap.</param>
		/// <param name="destLocation">The point at which to copy the rectangle to.</param>
		public static void CopyTo(this Bitmap source, IntRect sourceRect, Bitmap dest, IntVector2 destLocation)
		{
			using BitmapLock sourceLock = source.Lock(ImageLockMode.ReadOnly);
			using BitmapLock destLock = dest.Lock(ImageLockMode.WriteOnly);
			// Bounds are checked by BitmapLock.CopyTo, which throws ArgumentOutOfRangeException
			// before any pixel is written.
			sourceLock.CopyTo(sourceRect, destLock, destLocation);
		}
	}
}
