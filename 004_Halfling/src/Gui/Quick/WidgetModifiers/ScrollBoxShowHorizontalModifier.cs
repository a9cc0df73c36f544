namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets when the scroll box shows its horizontal scroll bar.
	/// </summary>
	public sealed record ScrollBoxShowHorizontalModifier(ScrollBarShowMode ShowHorizontal) : QuickWidgetModifier<ScrollBox<Widget>>
	{
		public override void Modify(ScrollBox<Widget> widget)
		{
			widget.ScrollBarController.ShowHorizontal = ShowHorizontal;
		}
	}
}
