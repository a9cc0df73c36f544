namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets when the scroll box shows both its scroll bars.
	/// </summary>
	public sealed record ScrollBoxShowBothModifier(ScrollBarShowMode ShowBoth) : QuickWidgetModifier<ScrollBox<Widget>>
	{
		public override void Modify(ScrollBox<Widget> widget)
		{
			widget.ScrollBarController.ShowHorizontal = ShowBoth;
			widget.ScrollBarController.ShowVertical = ShowBoth;
		}
	}
}
