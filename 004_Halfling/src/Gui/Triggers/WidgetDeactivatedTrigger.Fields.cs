using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDeactivatedTrigger
	{
		/// <summary>
		/// Called with the widget on deactivation.
		/// </summary>
		private readonly Action<Widget> _onDeactivated;
	}
}
