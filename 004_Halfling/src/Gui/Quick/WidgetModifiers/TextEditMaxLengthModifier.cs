namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the longest text the field accepts.
	/// </summary>
	public sealed record TextEditMaxLengthModifier(int MaxTextLength) : QuickWidgetModifier<ITextEditProperties>
	{
		public override void Modify(ITextEditProperties widget)
		{
			widget.MaxTextLength = MaxTextLength;
		}
	}
}
