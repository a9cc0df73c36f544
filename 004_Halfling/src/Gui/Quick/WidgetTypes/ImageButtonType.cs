namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A push button with an image.
	/// </summary>
	public sealed class ImageButtonType : IQuickWidgetType<ImageButton>
	{
		public static readonly ImageButtonType Instance = new ImageButtonType();

		private ImageButtonType()
		{
		}

		public ImageButton Create()
		{
			return new ImageButton();
		}
	}
}
