namespace Halfling.Graphics;

/// <summary>
/// What a source or destination color is multiplied by before blending.
/// </summary>
public enum BlendFactor : byte
{
	Zero,
	One,
	SourceColor,
	InverseSourceColor,
	SourceAlpha,
	InverseSourceAlpha,
	DestinationColor,
	InverseDestinationColor,
	DestinationAlpha,
	InverseDestinationAlpha,
}
