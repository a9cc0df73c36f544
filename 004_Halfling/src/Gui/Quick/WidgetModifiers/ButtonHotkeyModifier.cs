using Halfling.Input;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the button's hotkey.
	/// </summary>
	public sealed record ButtonHotkeyModifier(IInputButton Hotkey) : QuickWidgetModifier<Button>
	{
		public override void Modify(Button widget)
		{
			widget.Hotkey = Hotkey;
		}
	}
}
