namespace Halfling.Graphics;

/// <summary>
/// What a drawn pixel does to the stencil buffer.
/// </summary>
public enum StencilModification : byte
{
	NoModification,
	/// <summary>
	/// Writes the reference value.
	/// </summary>
	Replace,
	ReplaceWithZero,
	IncrementToSaturation,
	DecrementToSaturation,
	BitwiseNOT,
}
