using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's size in percent of its parent's.
	/// </summary>
	public sealed record WidgetPercentileSizeModifier(Vector2 PercentileSize) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.PercentileWidth = PercentileSize.X;
			widget.PercentileHeight = PercentileSize.Y;
		}
	}
}
