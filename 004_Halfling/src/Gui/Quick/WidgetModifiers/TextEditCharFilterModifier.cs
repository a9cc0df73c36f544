using Halfling.Input;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets which characters the field accepts.
	/// </summary>
	public sealed record TextEditCharFilterModifier(CharFilter CharFilter) : QuickWidgetModifier<ITextEditProperties>
	{
		public override void Modify(ITextEditProperties widget)
		{
			widget.CharFilter = CharFilter;
		}
	}
}
