namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns clipping of the label's text to its rect on or off.
	/// </summary>
	public sealed record LabelClipModifier(bool Clip) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.Clip = Clip;
		}
	}
}
