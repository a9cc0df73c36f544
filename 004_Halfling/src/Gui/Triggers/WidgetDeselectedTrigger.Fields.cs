using Halfling.Gui.Components.Selection;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDeselectedTrigger
	{
		private readonly Func<Widget, ISelectionStateProvider> _getSelectionStateProvider;
		private readonly Action<Widget> _onDeselected;
		/// <summary>
		/// Filled from the factory above.
		/// </summary>
		private ISelectionStateProvider _selectionStateProvider;
	}
}
