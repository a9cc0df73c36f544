namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Blocks other input while the field has focus.
	/// </summary>
	public sealed record TextEditBlockOtherInputWhileFocusedModifier(bool BlockOtherInputWhileFocused) : QuickWidgetModifier<ITextEditProperties>
	{
		public override void Modify(ITextEditProperties widget)
		{
			widget.BlockOtherInputWhileFocused = BlockOtherInputWhileFocused;
		}
	}
}
