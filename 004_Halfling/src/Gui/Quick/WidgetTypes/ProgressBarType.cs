/*
 * Makes a new ProgressBar for the quick gui on each call.
 */
namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A progress bar.
	/// </summary>
	public sealed class ProgressBarType : IQuickWidgetType<ProgressBar>
	{
		public static readonly ProgressBarType Instance = new ProgressBarType();

		/// <summary>
		/// Private, so Instance is the only one.
		/// </summary>
		private ProgressBarType()
		{
		}

		public ProgressBar Create()
		{
			return new ProgressBar();
		}
	}
}
