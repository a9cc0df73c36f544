/*
 * Makes new Buttons for the quick gui.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A push button.
	/// </summary>
	public sealed class ButtonType : IQuickWidgetType<Button>
	{
		public static readonly ButtonType Instance = new ButtonType();

		/// <summary>
		/// Private, so Instance is the only ButtonType.
		/// </summary>
		private ButtonType()
		{
		}

		public Button Create()
		{
			return new Button();
		}
	}
}
