namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Shows or hides the scroll bar's value as text.
	/// </summary>
	public sealed record ScrollBarShowValueTextModifier(bool ShowValueText) : QuickWidgetModifier<ScrollBar>
	{
		public override void Modify(ScrollBar widget)
		{
			widget.Paddle.ShowValueText = ShowValueText;
		}
	}
}
