namespace Halfling.Windows;

/// <summary>
/// Whether presenting a frame waits for the monitor's vertical blank.
/// </summary>
public enum VSyncMode
{
	Off,
	On,
	/// <summary>
	/// Waits for the vertical blank with a third buffer, so drawing need not stall while a frame waits.
	/// </summary>
	TripleBuffer,
}
