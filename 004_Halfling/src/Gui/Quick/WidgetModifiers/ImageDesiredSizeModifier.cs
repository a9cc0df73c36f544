using Halfling.Geometry;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the size the image asks for.
	/// </summary>
	public sealed record ImageDesiredSizeModifier(Vector2 DesiredSize) : QuickWidgetModifier<IImageWidget>
	{
		public override void Modify(IImageWidget widget)
		{
			widget.ImageSprite.DesiredSize = DesiredSize;
		}
	}
}
