using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetClickedTrigger
	{
		private readonly Func<Widget, WidgetClickController> _getClickController;
		private readonly Action<Widget> _onClicked;
		/// <summary>
		/// Filled from the factory above.
		/// </summary>
		private WidgetClickController _clickController;
	}
}
