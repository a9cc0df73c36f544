using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the point of the widget that stays in place when auto-sizing resizes it.
	/// </summary>
	public sealed record WidgetAutoSizeAnchorModifier(Vector2 AutoSizeAnchor) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.AutoSize.Anchor = AutoSizeAnchor;
		}
	}
}
