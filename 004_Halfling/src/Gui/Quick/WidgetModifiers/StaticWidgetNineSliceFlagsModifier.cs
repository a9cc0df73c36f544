using Halfling.Gui.Components.Graphics;

namespace Halfling.Gui.Quick.WidgetModifiers
{
	/// <summary>
	/// Sets which parts of the widget's backgrounds are drawn (None hides them).
	/// </summary>
	public sealed record StaticWidgetNineSliceFlagsModifier(NineSliceFlags Flags) : QuickWidgetModifier<Widget>
	{
		public override void Modify(Widget widget)
		{
			// Every background of the widget (a button has one a state) takes the flags.
			foreach (var nineSlice in widget.Components.GetAll<WidgetNineSlice>())
			{
				nineSlice.Flags = Flags;
			}
		}
	}
}
