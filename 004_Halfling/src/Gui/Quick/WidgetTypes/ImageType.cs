/*
 * Makes new Images for the quick gui.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// An image.
	/// </summary>
	public sealed class ImageType : IQuickWidgetType<Image>
	{
		public static readonly ImageType Instance = new ImageType();

		/// <summary>
		/// Private, so reference comparison sees one ImageType.
		/// </summary>
		private ImageType()
		{
		}

		public Image Create()
		{
			return new Image();
		}
	}
}
