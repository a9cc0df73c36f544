using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's rect.
	/// </summary>
	public sealed record WidgetRectModifier(Rect Rect) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Rect = Rect;
		}
	}
}
