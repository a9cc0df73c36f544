namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns clipping of the image to its rect on or off.
	/// </summary>
	public sealed record ImageClippedModifier(bool Clipped) : QuickWidgetModifier<IImageWidget>
	{
		public override void Modify(IImageWidget widget)
		{
			widget.ImageSprite.Clip = Clipped;
		}
	}
}
