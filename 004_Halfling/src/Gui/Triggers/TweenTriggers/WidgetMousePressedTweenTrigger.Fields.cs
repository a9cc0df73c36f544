using Halfling.Input;

namespace Halfling.Gui.Triggers.TweenTriggers
{
	public partial class WidgetMousePressedTweenTrigger
	{
		/// <summary>
		/// The button whose press this trigger watches.
		/// </summary>
		private readonly IInputButton _btn;
	}
}
