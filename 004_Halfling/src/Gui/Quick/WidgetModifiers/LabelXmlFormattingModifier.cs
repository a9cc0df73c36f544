namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Turns the label's xml formatting tags on or off.
	/// </summary>
	public sealed record LabelXmlFormattingModifier(bool XmlFormatting) : QuickWidgetModifier<Label>
	{
		public override void Modify(Label widget)
		{
			widget.TextRenderer.XmlFormatting = XmlFormatting;
		}
	}
}
