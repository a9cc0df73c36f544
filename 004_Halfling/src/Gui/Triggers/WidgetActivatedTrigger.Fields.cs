using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetActivatedTrigger
	{
		/// <summary>
		/// Called with the widget on activation.
		/// </summary>
		private readonly Action<Widget> _onActivated;
	}
}
