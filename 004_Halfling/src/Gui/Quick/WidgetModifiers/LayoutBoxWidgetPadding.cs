using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space between the layout box's laid-out children.
	/// </summary>
	public sealed record LayoutBoxWidgetPadding(Vector2 WidgetPadding) : QuickWidgetModifier<LayoutBox<Widget, Widget>>
	{
		public override void Modify(LayoutBox<Widget, Widget> widget)
		{
			widget.Children.WidgetPadding = WidgetPadding;
		}
	}
}
