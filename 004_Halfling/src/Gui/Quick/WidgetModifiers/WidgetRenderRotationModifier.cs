using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the rotation the widget is drawn with.
	/// </summary>
	public sealed record WidgetRenderRotationModifier(Angle Rotation) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.RenderSettings.Rotation = Rotation;
		}
	}
}
