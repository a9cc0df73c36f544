namespace Halfling.Graphics;

/// <summary>
/// How often the data of a texture or <see cref="GraphicsArray{T}"/> changes, which tells the
/// graphics manager where to keep it.
/// </summary>
public enum PerformanceMode
{
	/// <summary>
	/// Set once at creation and never read or written again.
	/// </summary>
	Immutable,
	/// <summary>
	/// Changed now and then; may be read back.
	/// </summary>
	Static,
	/// <summary>
	/// Changed often, mostly written.
	/// </summary>
	Dynamic,
	/// <summary>
	/// Rewritten whole every frame.
	/// </summary>
	DynamicStreaming,

	/// <summary>
	/// The texture name for <see cref="Static"/>.
	/// </summary>
	Unchanging = Immutable,
	ReadWriteFast = Static,
	/// <summary>
	/// The texture name for <see cref="Dynamic"/>.
	/// </summary>
	WriteOnlyFast = Dynamic,
	/// <summary>
	/// The graphics array name for <see cref="Dynamic"/>.
	/// </summary>
	LowWriteOccasionalRead = Dynamic,

	// Other names the game's widgets use for these values.
	Burst = Dynamic,
	DynamicText = Dynamic,
	Fast = Dynamic,
	TransientData = Dynamic,
	StateOptimized = Static,
}
