namespace Halfling.Gui.Quick
{
	/// <summary>
	/// The way a scroll bar's paddle grows as its value rises.
	/// </summary>
	public enum PaddleDirection
	{
		/// <summary>
		/// The paddle is a fixed-size handle that moves along the bar.
		/// </summary>
		None,
		/// <summary>
		/// The paddle fills the bar from its start up to the value.
		/// </summary>
		FromStart,
		/// <summary>
		/// The paddle fills the bar from its end back to the value.
		/// </summary>
		FromEnd,
	}
}
