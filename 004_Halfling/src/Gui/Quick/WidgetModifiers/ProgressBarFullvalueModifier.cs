namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the value shown as a full bar.
	/// </summary>
	public sealed record ProgressBarFullvalueModifier(float FullValue) : QuickWidgetModifier<ProgressBar>
	{
		public override void Modify(ProgressBar widget)
		{
			widget.FullValue = FullValue;
		}
	}
}
