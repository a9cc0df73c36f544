using Halfling.Gui.Components.Graphics;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// A widget that shows an image, for the image modifiers.
	/// </summary>
	public interface IImageWidget
	{
		/// <summary>
		/// Gets the sprite that draws the image.
		/// </summary>
		WidgetSprite ImageSprite { get; }
	}
}
