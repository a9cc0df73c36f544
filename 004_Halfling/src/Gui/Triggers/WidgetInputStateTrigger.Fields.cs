using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Triggers
{
	public partial class WidgetInputStateTrigger
	{
		private readonly Func<Widget, IInputStateProvider> _getInputStateProvider;
		private readonly Action<Widget, InputState> _onEnteredInputState;
		/// <summary>
		/// Flag sets: the states watched and the states they may be entered from.
		/// </summary>
		private readonly InputState _inputStateFlags;
		private readonly InputState _fromInputStateFlags;
		private IInputStateProvider _inputStateProvider;
	}
}
