using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's vertical text alignment.
	/// </summary>
	public sealed record LabelVAlignmentModifier(VAlignment VAlignment) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.VAlignment = VAlignment;
		}
	}
}
