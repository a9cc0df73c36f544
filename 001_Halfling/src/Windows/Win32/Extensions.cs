/*
 * Converts texture pixels into a new GDI+ bitmap of the same pixel size, used when building
 * Windows cursors from textures.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Win32;

namespace Halfling.Windows.Win32;

internal static class Extensions
{
    public static Bitmap ToBitmap(this TextureData td)
    {
        if (td == null) throw new ArgumentNullException(nameof(td));
        var bitmap = new Bitmap(td.PixelSize.X, td.PixelSize.Y);

        // The copy starts at the origin and fills the whole bitmap.
        using (var bitmapLock = bitmap.Lock(ImageLockMode.WriteOnly))
        {
            bitmapLock.CopyFrom(td, IntVector2.Zero);
        }

        return bitmap;
    }
}
