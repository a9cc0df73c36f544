using Halfling.Gui.Components.Focus;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetDefocusedTrigger
	{
		private readonly Func<Widget, IFocusStateProvider> _getFocusStateProvider;
		private readonly Action<Widget> _onDefocused;
		/// <summary>
		/// Filled from the factory above.
		/// </summary>
		private IFocusStateProvider _focusStateProvider;
	}
}
