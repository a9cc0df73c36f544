using System;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// A context menu declared with QuickGui's ContextMenu(out ContextMenuRef). Given as a modifier
	/// to a widget, a right click on that widget opens the menu at the cursor. Two references to the
	/// same menu are equal, so the widget is reused from frame to frame like any other.
	/// </summary>
	public sealed class ContextMenuRef : IQuickWidgetModifier<Widget>, IEquatable<ContextMenuRef>
	{
		/// <summary>
		/// Gets the menu this refers to.
		/// </summary>
		public ContextMenu Menu { get; }

		public ContextMenuRef(ContextMenu menu)
		{
			Menu = menu ?? throw new ArgumentNullException(nameof(menu));
		}

		public void Modify(Widget widget)
		{
			var menu = Menu;
			widget.ConfigureAltClick(App.Mouse.RightButton, (sender, e) =>
			{
				if (widget.Root != null)
				{
					menu.ShowNearCursor(widget.Root);
				}
			});
		}

		public bool Equals(ContextMenuRef? other)
		{
			return other is not null && ReferenceEquals(Menu, other.Menu);
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as ContextMenuRef);
		}

		public override int GetHashCode()
		{
			return Menu.GetHashCode();
		}
	}
}
