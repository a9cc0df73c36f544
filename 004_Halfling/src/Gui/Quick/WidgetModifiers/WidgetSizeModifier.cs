using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's size.
	/// </summary>
	public sealed record WidgetSizeModifier(Vector2 Size) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.Size = Size;
		}
	}
}
