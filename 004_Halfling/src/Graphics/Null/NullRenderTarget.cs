/*
 * Describes a render target that has a size but no pixel storage. It reports ActualSize both as
 * its source size and as its single mip level, ignores copies, and refuses direct pixel access.
 */
using Halfling.Geometry;
using System;

namespace Halfling.Graphics.Null
{
    partial class NullGraphicsManager
    {
        private partial class NullRenderTarget : RenderTarget
        {
            #region -- Properties --
            public override IntVector2D SourceSize => ActualSize;
            #endregion

            #region -- Direct Data Access --
            public override Performance.SafePtr<IntColor> GetTempSafePtr(int mipLevel, out int pixelStride, bool readOnly)
                => throw new System.NotSupportedException();
            #endregion

            #region -- CopyTo --
            public override void CopyTo(RenderTarget target, IntRect sourceRect, IntVector2D destLoc, bool copyRgba = true, bool copyDepthStencil = true)
            {

            }
            #endregion

            #region -- Direct Data Access --
            /// <summary>
            /// Only mip level 0 exists; any other level, such as 1 or -1, throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            public override IntVector2D GetMipLevelSize(int mipLevel)
            {
                if (mipLevel != 0)
                    throw new ArgumentOutOfRangeException(nameof(mipLevel));

                return ActualSize;
            }
            #endregion

            #region -- Misc --
            protected override GraphicsManager GetGraphicsManager() => _gfx;
            #endregion
        }
    }
}
