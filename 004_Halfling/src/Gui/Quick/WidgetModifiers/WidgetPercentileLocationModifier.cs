using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's location in percent of its parent's size.
	/// </summary>
	public sealed record WidgetPercentileLocationModifier(Vector2 PercentileLocation) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileX = PercentileLocation.X;
			widget.PercentileY = PercentileLocation.Y;
		}
	}
}
