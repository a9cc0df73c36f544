using Halfling.Gui.Components.Selection;
using System;

namespace Halfling.Gui.Triggers.TweenTriggers
{
	public partial class WidgetSelectedTweenTrigger
	{
		private readonly Func<Widget, ISelectionStateProvider> _getSelectionStateProvider;
		/// <summary>
		/// Filled from the factory above.
		/// </summary>
		private ISelectionStateProvider _selectionStateProvider;
	}
}
