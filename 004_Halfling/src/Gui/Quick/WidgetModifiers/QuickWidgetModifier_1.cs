namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// The base of the quick gui's modifiers. Modifiers are records, so two modifiers of the same
	/// kind holding equal values are equal, which lets the quick gui reuse last frame's widget.
	/// </summary>
	public abstract record QuickWidgetModifier<TWidget> : IQuickWidgetModifier<TWidget>
	{
		/// <summary>
		/// Applies the setting to the widget.
		/// </summary>
		public abstract void Modify(TWidget widget);

		void IQuickWidgetModifier.Modify(Widget widget)
		{
			// Pushed modifiers reach every declared widget; those of another kind are skipped.
			if (widget is TWidget w)
			{
				Modify(w);
			}
		}
	}
}
