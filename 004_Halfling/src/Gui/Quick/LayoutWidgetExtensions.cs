using System;
using Halfling.Geometry;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// Regions that group the widgets declared inside a using block. In the Declaration pass the
	/// region's box is declared and the following declarations go into it until the block ends; in
	/// the Output pass the box is retrieved like any widget.
	/// </summary>
	public static class LayoutWidgetExtensions
	{
		private static readonly IQuickWidgetModifier<Widget> s_labelRowHeight = QuickWidgetModifiers.Height(28);
		private static readonly IQuickWidgetModifier<Widget> s_dockLeft = QuickWidgetModifiers.Dock(DockMode.Left);
		private static readonly IQuickWidgetModifier<Widget> s_dockTop = QuickWidgetModifiers.Dock(DockMode.Top);
		private static readonly IQuickWidgetModifier<Widget> s_inlineLabelWidth = QuickWidgetModifiers.Width(150);

		/// <summary>
		/// A box whose children are placed by <paramref name="a"/> (the layout algorithm; null places
		/// them by their own rects), with the modifiers <paramref name="b"/>. Dispose the result to
		/// end the region.
		/// </summary>
		public static IDisposable LayoutRegion(this IQuickGui gui, ILayoutAlgorithm? a = null, params IQuickWidgetModifier<LayoutBox<Widget, Widget>>[] b)
		{
			var modifiers = b;
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					LayoutBox box = gui.DeclareWidget<LayoutBox>(LayoutBoxType.Instance, modifiers);
					box.Children.LayoutAlgorithm = a;
					gui.PushLayout(box.Children, box.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget<LayoutBox>(LayoutBoxType.Instance, out _, modifiers);
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A scroll box whose children are placed by <paramref name="layoutAlgorithm"/>.
		/// <paramref name="scroll"/> is the scrolled offset (horizontal, vertical): it is given to the
		/// box when declared and takes the box's offset back in the Output pass.
		/// </summary>
		public static IDisposable ScrollRegion(this IQuickGui gui, ILayoutAlgorithm layoutAlgorithm, ref Vector2 scroll, params IQuickWidgetModifier<ScrollBox<Widget>>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ScrollBox box = gui.DeclareWidget<ScrollBox>(ScrollBoxType.Instance, modifiers);
					box.Children.LayoutAlgorithm = layoutAlgorithm;
					box.HorizontalScrollBar.Value = scroll.X;
					box.VerticalScrollBar.Value = scroll.Y;
					gui.PushLayout(box.Children, box.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					if (gui.TryRetrieveWidget<ScrollBox>(ScrollBoxType.Instance, out ScrollBox? b, modifiers))
					{
						scroll = new Vector2(b.HorizontalScrollBar.Value, b.VerticalScrollBar.Value);
					}
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A row with the label on the left and the widgets declared inside stretched over the rest.
		/// </summary>
		public static IDisposable InlineLabelLayout(this IQuickGui gui, string label)
		{
			var region = gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, s_labelRowHeight);
			gui.Label(label, s_dockLeft, QuickWidgetModifiers.DisableAutoWidth, s_inlineLabelWidth);
			return region;
		}

		/// <summary>
		/// A row with the label on the left, as wide as its text, and the widgets declared inside
		/// stretched over the rest. The label's text may hold xml formatting.
		/// </summary>
		public static IDisposable InlineSmallLabelLayout(this IQuickGui gui, string label)
		{
			var region = gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, s_labelRowHeight);
			gui.Label(label, s_dockLeft, QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.XmlFormatting);
			return region;
		}

		/// <summary>
		/// A column with the label on top and the widgets declared inside below it.
		/// </summary>
		public static IDisposable BelowLabelLayout(this IQuickGui gui, string label)
		{
			var region = gui.LayoutRegion(LayoutAlgorithms.StretchTopToBottom, QuickWidgetModifiers.AutoHeight);
			gui.Label(label, s_dockTop, QuickWidgetModifiers.DisableAutoHeight, s_labelRowHeight);
			return region;
		}
	}
}
