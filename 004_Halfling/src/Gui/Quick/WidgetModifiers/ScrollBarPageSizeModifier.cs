namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets how far one page moves the scroll bar's value.
	/// </summary>
	public sealed record ScrollBarPageSizeModifier(float PageSize) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.PageSize = PageSize;
		}
	}
}
