using Halfling.Graphics.Text;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets what the label does with text too large for it (wrap, shrink...).
	/// </summary>
	public sealed record LabelOversizeModeModifier(OversizeMode OversizeMode) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.OversizeMode = OversizeMode;
		}
	}
}
