using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the label's horizontal text alignment.
	/// </summary>
	public sealed record LabelHAlignmentModifier(HAlignment HAlignment) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.HAlignment = HAlignment;
		}
	}
}
