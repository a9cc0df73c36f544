using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's rect in percent of its parent's.
	/// </summary>
	public sealed record WidgetPercentileRectModifier(Rect PercentileRect) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileRect = PercentileRect;
		}
	}
}
