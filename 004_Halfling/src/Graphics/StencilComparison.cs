namespace Halfling.Graphics;

/// <summary>
/// The test of the reference value against the stencil buffer that decides whether a pixel is drawn.
/// </summary>
public enum StencilComparison : byte
{
	Always,
	Never,
	Equal,
	NotEqual,
	Less,
	LessEqual,
	Greater,
	GreaterEqual,
}
