/*
 * Makes a context-menu entry that owns a nested ContextMenu and opens it beside itself, either
 * when the pointer enters the entry or when the entry is clicked. Every Add method passes straight
 * through to that nested menu.
 */
using Halfling.Graphics;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// An entry of a context menu that opens a nested menu (MenuBox) beside it while hovered or
/// clicked.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuSubCategory : MenuItem {

    private static MenuSubCategory? p_default;

    /// <summary>
    /// The template new MenuSubCategory() copies from: a menu item (MenuItem.Default's settings).
    /// </summary>
    public static new MenuSubCategory Default {
        get {
            if (p_default is null) {
                p_default = new MenuSubCategory(null);
                p_default.CopySettingsFrom(MenuItem.Default);
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// Gets the nested menu.
    /// </summary>
    public ContextMenu MenuBox { get; }

    public MenuSubCategory(MenuItem? copySettingsFrom) : base(copySettingsFrom) {
        MenuBox = new ContextMenu();
        // Links the nested menu to this entry as a chained widget. MenuCategory's default focus
        // controller turns on chained widget checking.
        Components.Add(new WidgetChainedWidget(MenuBox));
        // Hovering and clicking both call Open. Open does nothing once the nested menu is already
        // active, so repeated triggers cause no reopening.
        MouseEntered += (_, _) => Open();
        Clicked += (_, _) => Open();
    }

    public MenuSubCategory() : this(Default) {
    }

    /// <summary>
    /// These items do not get MenuCategory's close-on-click handler. Clicking one here runs only
    /// the given onClick.
    /// </summary>
    public MenuItem AddItem(string name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null) => MenuBox.AddItem(name, icon, onClick);

    public MenuItem AddItem(ITextProvider name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null) => MenuBox.AddItem(name, icon, onClick);

    public MenuToggleItem AddToggleItem(ToggleButton.Style style, string name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null) =>
        MenuBox.AddToggleItem(style, name, selected, icon, onSelectedChanged);

    public MenuToggleItem AddToggleItem(ToggleButton.Style style, ITextProvider name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null) =>
        MenuBox.AddToggleItem(style, name, selected, icon, onSelectedChanged);

    public MenuSeparator AddSeparator() => MenuBox.AddSeparator();

    private void Open() {
        // The entry needs a root to show the menu in and must be accepting input. The menu is then
        // placed with its top-left corner against the entry's top-right corner on screen.
        if (Root is not null && IsInputActive && !MenuBox.SelfActive) {
            MenuBox.ShowNear(Root, ScreenRect, Corner.TopRight, Corner.TopLeft);
        }
    }
}
