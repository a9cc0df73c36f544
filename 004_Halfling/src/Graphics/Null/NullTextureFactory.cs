/*
 * Turns each texture request into a NullTexture owned by the null graphics manager, taking the
 * size from the bitmap or pixel array when one is given. The sample and UV modes are accepted, but
 * no NullTexture constructor call receives them.
 */
using Halfling.IO;
using Halfling.Geometry;
using Halfling.Performance;
using System.Drawing;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private class NullTextureFactory : TextureFactory
        {
            #region -- Fields --
            private readonly NullGraphicsManager _gfx;
            #endregion

            #region -- Constructors --
            public NullTextureFactory(NullGraphicsManager gfx)
            {
                _gfx = gfx;
            }
            #endregion

            #region -- Protected Methods --
            protected override Texture CreateTexture(Bitmap bmp, AbsolutePath filepath, TextureSampleMode sampleMode, TextureUVMode uvMode, int mipLevels, IntColor colorKey, bool fixTransparentColors,
                                                     bool preMultiplyByAlpha, PerformanceMode perfMode)
                => new NullTexture(_gfx, new IntVector2D(bmp.Width, bmp.Height), mipLevels, bmp, filepath, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode);
            protected override Texture CreateTexture(Fast2DArray<IntColor> array, AbsolutePath filepath, TextureSampleMode sampleMode, TextureUVMode uvMode, int mipLevels, IntColor colorKey, bool fixTransparentColors,
                                                     bool preMultiplyByAlpha, PerformanceMode perfMode)
                => new NullTexture(_gfx, new IntVector2D(array.Width, array.Height), mipLevels, array, filepath, colorKey, fixTransparentColors, preMultiplyByAlpha, perfMode);
            /// <summary>
            /// Makes a blank texture of the given size, with no bitmap or path, IntColor.Zero as
            /// the color key, and neither transparency fixing nor alpha premultiplying. The cast on
            /// null selects the bitmap constructor overload, since a bare null would match both the
            /// bitmap and the array overloads.
            /// </summary>
            protected override Texture CreateTexture(IntVector2D size, TextureSampleMode sampleMode, TextureUVMode uvMode, int mipLevels, PerformanceMode perfMode)
                => new NullTexture(_gfx, size, mipLevels, (Bitmap)null, null, IntColor.Zero, false, false, perfMode);
            #endregion
        }
    }
}
