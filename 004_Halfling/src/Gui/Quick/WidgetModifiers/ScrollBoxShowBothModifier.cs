using System.Linq;
using Halfling.Gui.Components.Scrolling;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets when the scroll box shows both its scroll bars.
	/// </summary>
	public sealed record ScrollBoxShowBothModifier(ScrollBarShowMode ShowBoth) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			// A scroll box, or any widget that scrolls its content (a multi-line text field), carries
			// a scroll bar controller among its components.
			foreach (var controller in widget.Components.OfType<WidgetScrollBarController>())
			{
				controller.ShowHorizontal = ShowBoth;
				controller.ShowVertical = ShowBoth;
			}
		}
	}
}
