/*
 * Keeps a texture's pixels in unmanaged memory, one block per mip level in _mipLevels with their
 * sizes in _mipLevelSizes, so pixel access, mip generation and cloning work without a device. The
 * indexer and GetTempSafePtr address a level as rows of GetMipLevelSize(level).X pixels. Dispose
 * frees every level's block through Marshal.FreeHGlobal, whether called directly or from the
 * finalizer.
 */
using Halfling.IO;
using Halfling.Geometry;
using System;
using System.Runtime.InteropServices;
using Halfling.Performance;
using System.Drawing;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private partial class NullTexture : Texture
        {
            #region -- Indexer --
            public override IntColor this[int x, int y, int mipLevel = 0]
            {
                // Pixels are stored row by row: on a level 10 pixels wide, the pixel at x 3, y 2
                // sits at 2 * 10 + 3 = 23.
                get { return _mipLevels[mipLevel][y * GetMipLevelSize(mipLevel).X + x]; }
                set { _mipLevels[mipLevel][y * GetMipLevelSize(mipLevel).X + x] = value; }
            }
            #endregion

            #region -- Disposer --
            ~NullTexture()
            {
                Dispose(false);
            }
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);

                // No need to check for disposing parameter, since both managed/unmanaged memory needs disposing.
                
                for (int i = 0; i < _mipLevels.Length; i++)
                    Marshal.FreeHGlobal((IntPtr)_mipLevels[i]);
            }
            #endregion

            #region -- Constructors --
            public override void CalculateMipmaps(bool fixTransparentColors, bool preMultipliedByAlpha)
                => ComputeMipmaps(fixTransparentColors, preMultipliedByAlpha);
            #endregion

            #region -- Misc --
            public override Texture Clone(PerformanceMode perfMode) => new NullTexture(_gfx, this, perfMode);
            public override SafePtr<IntColor> GetTempSafePtr(int mipLevel, out int pixelStride, bool readOnly)
            {
                // The stride is the level's width in pixels, because the indexer packs rows end to
                // end.
                pixelStride = GetMipLevelSize(mipLevel).X;
                return _mipLevels[mipLevel];
            }
            public override IntVector2D GetMipLevelSize(int mipLevel) => _mipLevelSizes[mipLevel];

            protected override GraphicsManager GetGraphicsManager() => _gfx;
            /// <summary>
            /// Hands the base class the level's own memory, with its width as the row stride.
            /// </summary>
            protected override MipLevelData GetInitializationData(int mipLevel)
            {
                var size = GetMipLevelSize(mipLevel);
                return new MipLevelData(_mipLevels[mipLevel], size.X, size);
            }
            #endregion
        }
    }
}
