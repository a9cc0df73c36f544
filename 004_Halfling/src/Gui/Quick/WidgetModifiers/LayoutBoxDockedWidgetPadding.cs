using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space between the layout box's docked children.
	/// </summary>
	public sealed record LayoutBoxDockedWidgetPadding(Vector2 DockedWidgetPadding) : QuickWidgetModifier<LayoutBox<Widget, Widget>>
	{
		public override void Modify(LayoutBox<Widget, Widget> widget)
		{
			widget.DockedChildren.WidgetPadding = DockedWidgetPadding;
		}
	}
}
