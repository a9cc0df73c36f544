using Halfling.Graphics;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the color the widget is drawn tinted with.
	/// </summary>
	public sealed record WidgetRenderColorScaleModifier(Color ColorScale) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.RenderSettings.ColorScale = ColorScale;
		}
	}
}
