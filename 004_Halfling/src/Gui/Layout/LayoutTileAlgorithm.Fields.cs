using Halfling.Gui.Components.Children;

namespace Halfling.Gui.Layout;

public partial class LayoutTileAlgorithm : ILayoutAlgorithm
{
	/// <summary>
	/// The corner the tiling starts from, and whether children are placed side by side
	/// (Horizontal) or stacked (Vertical) along a line before a new line begins.
	/// </summary>
	public enum LayoutDirection
	{
		TopLeftHorizontal,
		TopLeftVertical,
		TopRightHorizontal,
		TopRightVertical,
		BottomLeftHorizontal,
		BottomLeftVertical,
		BottomRightHorizontal,
		BottomRightVertical,

		// Other names the game's widgets use for these values.
		Horizontal = TopLeftHorizontal,
		TopToBottom = TopLeftVertical,
		Vertical = TopLeftVertical,
		VerticalLeft = TopLeftVertical,
		YMin_XProgresses = TopLeftVertical,
		VerticalRight = TopRightVertical,
	}

	private readonly LayoutDirection _direction;
	private readonly bool _wrap;
	private readonly int _maxPerLine;
}
