using System;
using Halfling.Gui.Quick.WidgetTypes;

namespace Halfling.Gui.Quick
{
	/// <summary>
	/// Menus: a menu bar of categories, context menus, and their items. Categories, sub categories
	/// and context menus are regions: the items declared inside the using block go into them.
	/// </summary>
	public static class MenuWidgetExtensions
	{
		private static readonly IQuickWidgetModifier<Widget> s_dockTop = QuickWidgetModifiers.Dock(DockMode.Top);

		/// <summary>
		/// A bar along the top of the current layout that holds menu categories.
		/// </summary>
		public static IDisposable MenuBar(this IQuickGui gui)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					LayoutBox bar = gui.DeclareWidget<LayoutBox>(MenuBarType.Instance, s_dockTop);
					gui.PushLayout(bar.Children, bar.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget<LayoutBox>(MenuBarType.Instance, out _, s_dockTop);
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A button of the menu bar that drops down a menu of the items declared inside.
		/// </summary>
		public static IDisposable MenuCategory(this IQuickGui gui, string name, params IQuickWidgetModifier<DropButton>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					DropButton button = gui.DeclareWidget(MenuCategoryType.Instance, modifiers);
					button.Text = name ?? "";
					var menu = (ContextMenu)button.DropTargetController.DropTarget!;
					gui.PushLayout(menu.Children, menu.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(MenuCategoryType.Instance, out DropButton _, modifiers);
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// An item of the current menu that opens a sub menu of the items declared inside.
		/// </summary>
		public static IDisposable MenuSubCategory(this IQuickGui gui, string name, params IQuickWidgetModifier<MenuSubCategory>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					MenuSubCategory category = gui.DeclareWidget(MenuSubCategoryType.Instance, modifiers);
					category.Text = name ?? "";
					gui.PushLayout(category.MenuBox.Children, category.MenuBox.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(MenuSubCategoryType.Instance, out MenuSubCategory _, modifiers);
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A context menu of the items declared inside. It opens on a right click over the widget
		/// that is given <paramref name="menuRef"/> as a modifier.
		/// </summary>
		public static IDisposable ContextMenu(this IQuickGui gui, out ContextMenuRef menuRef)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					ContextMenu menu = gui.DeclareWidget(ContextMenuType.Instance);
					menuRef = new ContextMenuRef(menu);
					gui.PushLayout(menu.Children, menu.DockedChildren);
					return new QuickGui.Scope(gui.PopLayout);
				case QuickGuiPhase.Output:
					// A failed retrieval leaves no reference, so the widget it was given to is not
					// retrieved either.
					menuRef = gui.TryRetrieveWidget(ContextMenuType.Instance, out ContextMenu? m) ? new ContextMenuRef(m) : null!;
					return QuickGui.Scope.Empty;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// An item of the current menu. True (in the Output pass) once for each click.
		/// </summary>
		public static bool MenuItem(this IQuickGui gui, string text, params IQuickWidgetModifier<MenuItem>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					MenuItem item = gui.DeclareWidget(MenuItemType.Instance, modifiers);
					item.Text = text ?? "";
					return false;
				case QuickGuiPhase.Output:
					if (gui.TryRetrieveWidget(MenuItemType.Instance, out MenuItem? i, modifiers) && i.WasClicked)
					{
						gui.InvalidateFutureRetrievals();
						i.WasClicked = false;
						return true;
					}
					return false;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A toggle item of the current menu. <paramref name="pressed"/> is shown, and takes the
		/// item's state when the user toggles it.
		/// </summary>
		public static void MenuToggleItem(this IQuickGui gui, ToggleButton.Style style, string text, ref bool pressed, params IQuickWidgetModifier<MenuToggleItem>[] modifiers)
		{
			var type = MenuToggleItemType.GetTypeInstanceForStyle(style);
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					MenuToggleItem item = gui.DeclareWidget(type, modifiers);
					item.Text = text ?? "";
					item.IsSelected = pressed;
					break;
				case QuickGuiPhase.Output:
					if (gui.TryRetrieveWidget(type, out MenuToggleItem? t, modifiers) && t.IsSelected != pressed)
					{
						pressed = t.IsSelected;
						gui.InvalidateFutureRetrievals();
					}
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}

		/// <summary>
		/// A toggle item of the current menu; returns its state, which the caller must store to keep
		/// a change.
		/// </summary>
		public static bool MenuToggleItem(this IQuickGui gui, ToggleButton.Style style, string text, bool pressed, params IQuickWidgetModifier<MenuToggleItem>[] modifiers)
		{
			MenuToggleItem(gui, style, text, ref pressed, modifiers);
			return pressed;
		}

		/// <summary>
		/// A line between the items of the current menu.
		/// </summary>
		public static void MenuSeparator(this IQuickGui gui, params IQuickWidgetModifier<MenuSeparator>[] modifiers)
		{
			switch (gui.Phase)
			{
				case QuickGuiPhase.Declaration:
					gui.DeclareWidget(MenuSeparatorType.Instance, modifiers);
					break;
				case QuickGuiPhase.Output:
					gui.TryRetrieveWidget(MenuSeparatorType.Instance, out MenuSeparator _, modifiers);
					break;
				default: throw new NotSupportedException($"Unknown {nameof(QuickGuiPhase)} '{gui.Phase}'.");
			}
		}
	}
}
