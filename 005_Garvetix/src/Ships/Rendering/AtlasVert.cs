using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering;

/// <summary>
/// A corner of an <see cref="AtlasQuad"/>. Besides its place, color and texture coordinate it
/// carries the quad's center and the sprite's animation, so the shader can step through the frames
/// of the strip (U moves AnimUOffsetPerFrame each AnimInterval, from AnimStartTime).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct AtlasVert
{
	[VertexField(Semantic.Position, 0)]
	public Vector3 Location;

	[VertexField(Semantic.Color, 0)]
	public Color Color;

	[VertexField(Semantic.TexCoord, 0)]
	public Vector2 TextureUV;

	[VertexField(Semantic.Position, 1)]
	public Vector3 Center;

	[VertexField(Semantic.TexCoord, 1)]
	public float AnimUOffsetPerFrame;

	[VertexField(Semantic.TexCoord, 2)]
	public float AnimInterval;

	[VertexField(Semantic.TexCoord, 3)]
	public float AnimStartTime;

	[VertexField(Semantic.TexCoord, 4)]
	public float AnimFrames;
}
