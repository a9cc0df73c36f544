using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A button of a menu bar that shows its menu (MenuBox) below it while focused: clicking the
/// button toggles the focus, a click outside or on an item of the menu ends it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuCategory : Button {

    private static MenuCategory? p_default;

    /// <summary>
    /// The template new MenuCategory() copies from: a button whose menu opens below it, left
    /// edges aligned.
    /// </summary>
    public static new MenuCategory Default {
        get {
            if (p_default is null) {
                p_default = new MenuCategory(null);
                p_default.CopySettingsFrom(Button.Default);
                p_default.FocusController.EnableClickInsideToFocus = false;
                p_default.FocusController.EnableClickOutsideToDefocus = true;
                p_default.FocusController.EnableClickInsideToDefocus = false;
                p_default.FocusController.EnableChainedWidgetChecking = true;
                p_default.MenuBoxRectController.RestrictAutoSizeBounds = true;
                p_default.MenuBoxRectController.SourceCorner = Corner.BottomLeft;
                p_default.MenuBoxRectController.TargetCorner = Corner.TopLeft;
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>Gets the focus the menu shows while held; clicking the button toggles it.</summary>
    public WidgetMouseFocusController FocusController { get; }

    /// <summary>Gets what plays the open and close sounds.</summary>
    public WidgetFocusStateAudio FocusStateAudio { get; }

    /// <summary>Gets what shows the menu while focused.</summary>
    public WidgetDropTargetController DropTargetController { get; }

    /// <summary>Gets the menu.</summary>
    public ContextMenu MenuBox { get; }

    /// <summary>Gets what places the menu against the button (or its SourceRectProvider).</summary>
    public WidgetRelativeRectController MenuBoxRectController { get; }

    public MenuCategory(MenuCategory? copySettingsFrom) : base(null) {
        FocusController = new WidgetMouseFocusController(new FocusedWidgetManager());
        FocusController.ToggleTrigger = this;
        Components.Add(FocusController);

        FocusStateAudio = new WidgetFocusStateAudio(FocusController);
        Components.Add(FocusStateAudio);

        // The menu is shown and placed by this category, not by its own focus and ShowNear.
        MenuBox = new ContextMenu();
        MenuBox.ComponentToggles.Remove(MenuBox);
        MenuBox.Components.Remove(MenuBox.RectController);
        MenuBoxRectController = new WidgetRelativeRectController(this);
        MenuBox.Components.Add(MenuBoxRectController);

        DropTargetController = new WidgetDropTargetController(FocusController);
        Components.Add(DropTargetController);
        DropTargetController.DropTarget = MenuBox;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public MenuCategory() : this(Default) {
    }

    public MenuItem AddItem(string name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null) => CloseOnClick(MenuBox.AddItem(name, icon, onClick));

    public MenuItem AddItem(ITextProvider name, ISprite? icon = null, EventHandler<EventArgs>? onClick = null) => CloseOnClick(MenuBox.AddItem(name, icon, onClick));

    public MenuToggleItem AddToggleItem(ToggleButton.Style style, string name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null) =>
        CloseOnClick(MenuBox.AddToggleItem(style, name, selected, icon, onSelectedChanged));

    public MenuToggleItem AddToggleItem(ToggleButton.Style style, ITextProvider name, bool selected = false, ISprite? icon = null, EventHandler<EventArgs>? onSelectedChanged = null) =>
        CloseOnClick(MenuBox.AddToggleItem(style, name, selected, icon, onSelectedChanged));

    public MenuSubCategory AddSubCategory(string name, ISprite? icon = null) => MenuBox.AddSubCategory(name, icon);

    public MenuSubCategory AddSubCategory(ITextProvider name, ISprite? icon = null) => MenuBox.AddSubCategory(name, icon);

    public MenuSeparator AddSeparator() => MenuBox.AddSeparator();

    public void CopySettingsFrom(MenuCategory other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Button>(base.CopySettingsFrom, other, () => {
            FocusController.CopySettingsFrom(other.FocusController);
            FocusStateAudio.CopySettingsFrom(other.FocusStateAudio);
            DropTargetController.CopySettingsFrom(other.DropTargetController);
            MenuBoxRectController.CopySettingsFrom(other.MenuBoxRectController);
            MenuBox.CopySettingsFrom(other.MenuBox);
        });
    }

    private MenuToggleItem CloseOnClick(MenuToggleItem item) {
        item.Clicked += (_, _) => {
            if (item.CloseWhenClicked) {
                FocusController.RelinquishFocus();
            }
        };
        return item;
    }

    private MenuItem CloseOnClick(MenuItem item) {
        item.Clicked += (_, _) => FocusController.RelinquishFocus();
        return item;
    }
}
