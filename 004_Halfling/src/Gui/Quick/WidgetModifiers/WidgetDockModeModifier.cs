namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets the widget's dock mode. A declaration with this modifier goes into the docked children of the current layout.
	/// </summary>
	public sealed record WidgetDockModeModifier(DockMode DockMode) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			widget.DockMode = DockMode;
		}
	}
}
