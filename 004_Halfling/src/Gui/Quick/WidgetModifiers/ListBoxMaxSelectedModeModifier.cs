using Halfling.Input;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets what the list does when one more item than its maximum is selected.
	/// </summary>
	public sealed record ListBoxMaxSelectedModeModifier(MaxSelectedMode MaxSelectedMode) : QuickWidgetModifier<ListBox<SelectableButton>.IHasListBox>
	{
		public override void Modify(ListBox<SelectableButton>.IHasListBox widget)
		{
			widget.ListBox.MaxSelectedMode = MaxSelectedMode;
		}
	}
}
