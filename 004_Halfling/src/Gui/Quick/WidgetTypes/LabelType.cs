/*
 * Makes new Labels for the quick gui.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A label.
	/// </summary>
	public sealed class LabelType : IQuickWidgetType<Label>
	{
		public static readonly LabelType Instance = new LabelType();

		/// <summary>
		/// Private, so Instance is the only LabelType.
		/// </summary>
		private LabelType()
		{
		}

		public Label Create()
		{
			return new Label();
		}
	}
}
