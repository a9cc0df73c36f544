using System;

namespace Halfling.Graphics;

/// <summary>
/// Describes a struct that can be drawn by a <see cref="GraphicsManager"/>: it is made of vertices
/// of <see cref="VertexType"/>, drawn as <see cref="UnderlyingCount"/> primitives of
/// <see cref="UnderlyingType"/>, with <see cref="IndexPattern"/> giving the vertex of each corner.
/// For example a quad is 4 vertices drawn as 2 triangles with the pattern 0,1,2, 1,3,2.
/// </summary>
[AttributeUsage(AttributeTargets.Struct)]
public sealed class CustomPrimitiveAttribute : Attribute
{
	public UnderlyingPrimitiveType UnderlyingType { get; }
	public int UnderlyingCount { get; }
	public Type VertexType { get; }
	public ushort[] IndexPattern { get; }

	public CustomPrimitiveAttribute(UnderlyingPrimitiveType underlyingType, int indicesPerPrimitive, Type vertexType, params ushort[] indexPattern)
	{
		UnderlyingType = underlyingType;
		UnderlyingCount = indicesPerPrimitive;
		VertexType = vertexType ?? throw new ArgumentNullException(nameof(vertexType));
		IndexPattern = indexPattern ?? throw new ArgumentNullException(nameof(indexPattern));
	}
}
