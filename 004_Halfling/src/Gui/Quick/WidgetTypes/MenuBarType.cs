using Halfling.Gui.Components.Children;

namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A bar of menu categories, laid out left to right along the top of a window.
	/// </summary>
	public sealed class MenuBarType : IQuickWidgetType<LayoutBox>
	{
		public static readonly MenuBarType Instance = new MenuBarType();

		private MenuBarType()
		{
		}

		public LayoutBox Create()
		{
			var bar = new LayoutBox();
			bar.DockMode = DockMode.Top;
			bar.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
			bar.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			return bar;
		}
	}
}
