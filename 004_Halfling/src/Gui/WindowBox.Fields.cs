using Halfling.Gui.Components.Windows;
using Halfling.Serialization;

namespace Halfling.Gui
{
	public partial class WindowBox
	{
		private static WindowBox? p_default;
	}

	public partial class WindowBox<TChild>
	{
		/// <summary>The bar docked along the top that holds the title and the close button.</summary>
		public LayoutBox TitleBox { get; }

		public Label TitleLabel { get; }

		public ImageButton CloseButton { get; }

		/// <summary>Drags the window by its title.</summary>
		public WidgetDragController DragController { get; }

		/// <summary>Resizes the window by its border.</summary>
		public WidgetResizeController ResizeController { get; }

		/// <summary>Raises the window to the front when it is pressed.</summary>
		public WidgetRaiseController RaiseController { get; }

		/// <summary>Whether the close button hides the window by itself.</summary>
		[Serialize(Optional = true)]
		public bool AutoClose { get; set; }
	}
}
