using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// The vertex of a <see cref="PivotQuad"/>: a <see cref="Vert"/> with the point its quad turns
/// and scales about.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct PivotVert
{
	[VertexField(Semantic.Position)]
	public Vector3 Location;
	[VertexField(Semantic.Color)]
	public Color Color;
	[VertexField(Semantic.TexCoord)]
	public Vector2 TextureUV;
	[VertexField(Semantic.TexCoord, 1)]
	public Vector2 Pivot;

	public PivotVert(Vector3 location, Color color, Vector2 textureUV, Vector2 pivot)
	{
		Location = location;
		Color = color;
		TextureUV = textureUV;
		Pivot = pivot;
	}
}
