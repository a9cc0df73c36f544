using System;

namespace Halfling.Graphics;

/// <summary>
/// Marks a field of a vertex struct as input to the shader. Fields without it are skipped.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class VertexFieldAttribute : Attribute
{
	public Semantic Semantic { get; }
	/// <summary>
	/// Tells apart several fields of one semantic (TEXCOORD0, TEXCOORD1...).
	/// </summary>
	public int SemanticIndex { get; }

	public VertexFieldAttribute(Semantic semantic, int semanticIndex = 0)
	{
		Semantic = semantic;
		SemanticIndex = semanticIndex;
	}
}
