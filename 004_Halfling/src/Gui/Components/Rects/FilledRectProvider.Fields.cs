/*
 * State of FilledRectProvider: its screen rect, source rect, ranged float value, both fill modes
 * and a minimum size.
 */
using Halfling.Geometry;
using Halfling.Gui.Components.Values;

namespace Halfling.Gui.Components.Rects
{
public partial class FilledRectProvider
	{
	private Rect p_screenRect;
	private IRectProvider p_rectProvider;
	private IRangedValueProvider<float> p_valueProvider;
	private HorizontalFillMode p_hFillMode;
	private VerticalFillMode p_vFillMode;
	private Vector2 p_minSize;
	}
}
