using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's location.
	/// </summary>
	public sealed record WidgetLocationModifier(Vector2 Location) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Location = Location;
		}
	}
}
