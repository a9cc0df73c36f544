namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the value shown as an empty bar.
	/// </summary>
	public sealed record ProgressBarEmptyValueModifier(float EmptyValue) : QuickWidgetModifier<ProgressBar>
	{
		public override void Modify(ProgressBar widget)
		{
			widget.EmptyValue = EmptyValue;
		}
	}
}
