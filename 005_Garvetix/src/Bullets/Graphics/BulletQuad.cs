/*
 * A four-corner bullet quad, laid out in memory as four consecutive BulletVert values so it can be
 * used as vertex data. Its helpers fill in the color or texture coordinates of all corners at
 * once.
 */
using Garvetix.Graphics;
using Halfling.Graphics;
using Halfling.Geometry;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Garvetix.Bullets.Graphics
{
    /// <summary>
    /// The index list 0,1,2 and 1,3,2 splits the quad into two triangles that share the V2–V3 edge,
    /// using the same corner order as SetUVs: top-left, top-right, bottom-left, bottom-right.
    /// </summary>
    [CustomPrimitive(UnderlyingPrimitiveType.Triangles, 2, typeof(BulletVert), 0, 1, 2, 1, 3, 2)]
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct BulletQuad
    {
        public BulletVert V1;
        public BulletVert V2;
        public BulletVert V3;
        public BulletVert V4;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetColor(Color color)
        {
            V1.Color = color;
            V2.Color = color;
            V3.Color = color;
            V4.Color = color;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetUVs(Rect uvRect)
        {
            float left = uvRect.Left,
                top = uvRect.Top,
                right = uvRect.Right,
                bot = uvRect.Bottom;

            V1.TextureUV.X = left;
            V1.TextureUV.Y = top;

            V2.TextureUV.X = right;
            V2.TextureUV.Y = top;

            V3.TextureUV.X = left;
            V3.TextureUV.Y = bot;

            V4.TextureUV.X = right;
            V4.TextureUV.Y = bot;
        }
    }
}
