namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the fewest items the list keeps selected.
	/// </summary>
	public sealed record ListBoxMinSelectedModifier(int MinSelected) : QuickWidgetModifier<ListBox<SelectableButton>.IHasListBox>
	{
		public override void Modify(ListBox<SelectableButton>.IHasListBox widget)
		{
			widget.ListBox.MinSelected = MinSelected;
		}
	}
}
