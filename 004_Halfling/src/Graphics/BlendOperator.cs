namespace Halfling.Graphics;

/// <summary>
/// How the weighted source and destination colors are combined.
/// </summary>
public enum BlendOperator : byte
{
	/// <summary>
	/// Source + destination.
	/// </summary>
	Add,
	/// <summary>
	/// Source - destination.
	/// </summary>
	Subtract,
	/// <summary>
	/// Destination - source.
	/// </summary>
	ReverseSubtract,
	Minimum,
	Maximum,
}
