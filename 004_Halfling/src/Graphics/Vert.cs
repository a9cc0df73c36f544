using System.Runtime.InteropServices;

using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// The vertex of a <see cref="Quad"/>: a position, a color and a texture coordinate.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct Vert
{
	[VertexField(Semantic.Position)]
	public Vector3 Location;
	[VertexField(Semantic.Color)]
	public Color Color;
	[VertexField(Semantic.TexCoord)]
	public Vector2 TextureUV;

	public Vert(Vector3 location, Color color, Vector2 textureUV)
	{
		Location = location;
		Color = color;
		TextureUV = textureUV;
	}
}
