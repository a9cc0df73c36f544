/*
 * Static per-vertex crew data laid out sequentially at 4-byte packing: an offset, shirt, skin and
 * hair colours, an animation UV, and animation timing floats. It takes Coordinate2 slot 0, which
 * CrewVertDynamic does not use. Reordering the fields changes the byte layout the vertex fields
 * describe.
 */
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct CrewVertStatic
{
	[VertexField(Semantic.Coordinate2, 0)]
	public Vector2 VertexOffset;

    [VertexField(Semantic.Color4, 0)]
    public Color ShirtColor;

    [VertexField(Semantic.Color4, 1)]
    public Color SkinColor;

    [VertexField(Semantic.Color4, 2)]
    public Color HairColor;

    [VertexField(Semantic.TextureCoordinates2, 0)]
    public Vector2 AnimTextureUV;

    [VertexField(Semantic.Attribute, 0)]
    public float AnimUOffsetPerFrame;

    [VertexField(Semantic.Attribute, 1)]
    public float AnimInterval;

    [VertexField(Semantic.Attribute, 2)]
    public float AnimStartTime;

    [VertexField(Semantic.Attribute, 3)]
    public float AnimFrames;

    [VertexField(Semantic.Status, 0)]
    public float AnimClamp;
}
