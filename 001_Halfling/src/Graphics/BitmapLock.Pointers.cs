using Halfling.Geometry;

namespace Halfling.Graphics
{
	public unsafe partial class BitmapLock
	{
		/// <summary>
		/// Gets a pointer to the pixel at the specified location. No bounds are checked.
		/// </summary>
		public IntColor* GetPointer(int x, int y)
		{
			// Stride is in bytes and x is in pixels. For example, with a stride of 400, y = 2 and
			// x = 3 gives Scan0 + 800 bytes + 3 IntColors.
			return (IntColor*)(_data!.Scan0 + (_data.Stride * y)) + x;
		}

		/// <summary>
		/// Gets a pointer to the pixel at the specified location. No bounds are checked.
		/// </summary>
		public IntColor* GetPointer(IntVector2 pixel)
		{
			return GetPointer(pixel.X, pixel.Y);
		}
	}
}
