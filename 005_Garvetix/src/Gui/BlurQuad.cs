/*
 * Packs one screen rectangle into four vertices for a blur draw, each vertex taking its position,
 * texture coordinate and mask coordinate from the matching corner of three rectangles. The
 * CustomPrimitive attribute draws the four vertices as two triangles through a six-entry index
 * list.
 */
using System.Runtime.InteropServices;
using Garvetix.Data;
using Garvetix.Modes.Career;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Logging;
using Halfling.Serialization;


namespace Garvetix.Gui;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(BlurVert), new ushort[] { 0, 1, 2, 1, 3, 2 })]
internal struct BlurQuad {
    // Field order is the vertex order the index list uses: V1 top-left, V2 top-right, V3
    // bottom-left and V4 bottom-right. Triangles 0,1,2 and 1,3,2 therefore share the top-right to
    // bottom-left diagonal.
    public BlurVert V1;
    public BlurVert V2;
    public BlurVert V3;
    public BlurVert V4;

    public BlurQuad(Rect rect, Rect uvRect, Rect maskUVRect) {
        V1.Location = rect.TopLeftCorner;
        V1.TextureUV = uvRect.TopLeftCorner;
        V1.MaskUV = maskUVRect.TopLeftCorner;

        V2.Location = rect.TopRightCorner;
        V2.TextureUV = uvRect.TopRightCorner;
        V2.MaskUV = maskUVRect.TopRightCorner;

        V3.Location = rect.BottomLeftCorner;
        V3.TextureUV = uvRect.BottomLeftCorner;
        V3.MaskUV = maskUVRect.BottomLeftCorner;

        V4.Location = rect.BottomRightCorner;
        V4.TextureUV = uvRect.BottomRightCorner;
        V4.MaskUV = maskUVRect.BottomRightCorner;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct BlurVert {
        [VertexField(Semantic.Position, 0)]
        public Vector3 Location;
        /// <summary>
        /// TextureUV goes to UV channel 0 and MaskUV to channel 1, so the texture and the mask can
        /// each cover a different region for the same rectangle.
        /// </summary>
        [VertexField(Semantic.UV, 0)]
        public Vector2 TextureUV;
        [VertexField(Semantic.UV, 1)]
        public Vector2 MaskUV;
    }
}
