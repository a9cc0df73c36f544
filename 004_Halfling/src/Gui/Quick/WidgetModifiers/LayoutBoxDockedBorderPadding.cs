namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space between the layout box's edges and its docked children.
	/// </summary>
	public sealed record LayoutBoxDockedBorderPadding(Borders DockedBorderPadding) : QuickWidgetModifier<LayoutBox<Widget, Widget>>
	{
		public override void Modify(LayoutBox<Widget, Widget> widget)
		{
			widget.DockedChildren.BorderPadding = DockedBorderPadding;
		}
	}
}
