using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDoubleClickedTrigger
	{
		private readonly Func<Widget, WidgetClickController> _getClickController;
		private readonly Action<Widget> _onDoubleClicked;
		/// <summary>
		/// Filled from the factory above.
		/// </summary>
		private WidgetClickController _clickController;
	}
}
