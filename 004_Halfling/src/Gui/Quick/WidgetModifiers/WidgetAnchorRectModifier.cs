using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's anchor rect.
	/// </summary>
	public sealed record WidgetAnchorRectModifier(Rect AnchorRect) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AnchorRect = AnchorRect;
		}
	}
}
