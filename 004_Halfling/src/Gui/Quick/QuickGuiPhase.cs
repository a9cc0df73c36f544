namespace Halfling.Gui.Quick
{
	/// <summary>
	/// The pass a quick gui callback is being run in.
	/// </summary>
	public enum QuickGuiPhase
	{
		/// <summary>
		/// No pass is running.
		/// </summary>
		None,
		/// <summary>
		/// Widgets are created (or last frame's reused) and given the caller's values.
		/// </summary>
		Declaration,
		/// <summary>
		/// The widgets' state is read back into the caller's values, after the frame's input.
		/// </summary>
		Output,
		/// <summary>
		/// A pass run after layout.
		/// </summary>
		Layout,
		/// <summary>
		/// A pass run after the scene has been drawn.
		/// </summary>
		PostScene,
		/// <summary>
		/// The last pass of the frame.
		/// </summary>
		End,
	}
}
