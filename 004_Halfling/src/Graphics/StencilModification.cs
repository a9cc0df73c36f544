namespace Halfling.Graphics;

/// <summary>
/// What a drawn pixel does to the stencil buffer.
/// </summary>
public enum StencilModification : byte
{
	/// <summary>
	/// Leaves the stencil value as it is.
	/// </summary>
	KeepCurrentStencilValue,
	/// <summary>
	/// Writes the reference value.
	/// </summary>
	Replace,
	ReplaceWithZero,
	IncrementToSaturation,
	DecrementToSaturation,
	BitwiseNOT,

	/// <summary>
	/// Another name for <see cref="KeepCurrentStencilValue"/>.
	/// </summary>
	NoModification = KeepCurrentStencilValue,

	// Other names the game's widgets use for these values.
	Keep = KeepCurrentStencilValue,
	KeepAll = KeepCurrentStencilValue,
	ReplaceIfDepthTestPasses = Replace,
}
