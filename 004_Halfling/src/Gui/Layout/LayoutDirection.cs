namespace Halfling.Gui.Layout
{
	/// <summary>
	/// The direction in which LayoutStretchAlgorithm places its children one after another.
	/// </summary>
	public enum LayoutDirection
	{
		TopToBottom,
		BottomToTop,
		LeftToRight,
		RightToLeft
	}
}
