namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets how the image is scaled into its rect.
	/// </summary>
	public sealed record ImageScaleModeModifier(SpriteScaleMode ScaleMode) : QuickWidgetModifier<IImageWidget>
	{
		public override void Modify(IImageWidget widget)
		{
			widget.ImageSprite.ScaleMode = ScaleMode;
		}
	}
}
