namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the space between the layout box's edges and its laid-out children.
	/// </summary>
	public sealed record LayoutBoxBorderPadding(Borders BorderPadding) : QuickWidgetModifier<LayoutBox<Widget, Widget>>
	{
		public override void Modify(LayoutBox<Widget, Widget> widget)
		{
			widget.Children.BorderPadding = BorderPadding;
		}
	}
}
