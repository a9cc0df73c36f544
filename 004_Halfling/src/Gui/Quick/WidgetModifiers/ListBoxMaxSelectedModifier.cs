namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the most items the list lets be selected.
	/// </summary>
	public sealed record ListBoxMaxSelectedModifier(int MaxSelected) : QuickWidgetModifier<ListBox<SelectableButton>.IHasListBox>
	{
		public override void Modify(ListBox<SelectableButton>.IHasListBox widget)
		{
			widget.ListBox.MaxSelected = MaxSelected;
		}
	}
}
