namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets when the scroll box shows its vertical scroll bar.
	/// </summary>
	public sealed record ScrollBoxShowVerticalModifier(ScrollBarShowMode ShowVertical) : QuickWidgetModifier<ScrollBox<Widget>>
	{
		public override void Modify(ScrollBox<Widget> widget)
		{
			widget.ScrollBarController.ShowVertical = ShowVertical;
		}
	}
}
