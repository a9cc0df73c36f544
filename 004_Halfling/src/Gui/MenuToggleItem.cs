using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// An entry of a context menu that toggles: a toggle button of the given style with an optional
/// icon.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuToggleItem : ToggleButton {

    private static MenuToggleItem? p_defaultButton;
    private static MenuToggleItem? p_defaultCheckBox;
    private static MenuToggleItem? p_defaultRadio;

    /// <summary>
    /// The templates new MenuToggleItem(style) copies from: the toggle button of that style, 26
    /// high, with an icon slot at the right.
    /// </summary>
    public static new MenuToggleItem DefaultButton {
        get => p_defaultButton ??= CreateDefault(Style.Button);
        set => p_defaultButton = value;
    }

    public static new MenuToggleItem DefaultCheckBox {
        get => p_defaultCheckBox ??= CreateDefault(Style.CheckBox);
        set => p_defaultCheckBox = value;
    }

    public static new MenuToggleItem DefaultRadio {
        get => p_defaultRadio ??= CreateDefault(Style.Radio);
        set => p_defaultRadio = value;
    }

    public static new MenuToggleItem DefaultCheck {
        get => DefaultCheckBox;
        set => DefaultCheckBox = value;
    }

    /// <summary>
    /// Gets the template for a style.
    /// </summary>
    public static new MenuToggleItem GetDefault(Style style) => style switch {
        Style.Button => DefaultButton,
        Style.CheckBox => DefaultCheckBox,
        Style.Radio => DefaultRadio,
        _ => throw new NotSupportedException($"Unknown ToggleButton.Style '{style}'."),
    };

    public InnerRectProvider IconRectController { get; }

    /// <summary>
    /// Gets the icon, inactive until one is given.
    /// </summary>
    public WidgetSprite IconSprite { get; }

    /// <summary>
    /// Gets or sets whether clicking the item closes the menu category it is in.
    /// </summary>
    public bool CloseWhenClicked { get; set; } = true;

    public MenuToggleItem(MenuToggleItem? copySettingsFrom) : base(null) {
        IconRectController = new InnerRectProvider(StateNormalNineSlice) { InnerRectMode = InnerRectMode.Right, InnerRectSize = new Geometry.Vector2(20f, 20f) };
        IconSprite = new WidgetSprite(IconRectController) { ScaleMode = SpriteScaleMode.Fit, SelfActive = false };
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), IconSprite);
        Height = 26;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public MenuToggleItem(Style style) : this(GetDefault(style)) {
    }

    public MenuToggleItem() : this(Style.CheckBox) {
    }

    public void CopySettingsFrom(MenuToggleItem other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<ToggleButton>(base.CopySettingsFrom, other, () => {
            IconRectController.CopySettingsFrom(other.IconRectController);
            IconSprite.CopySettingsFrom(other.IconSprite);
            CloseWhenClicked = other.CloseWhenClicked;
        });
    }

    private static MenuToggleItem CreateDefault(Style style) {
        var item = new MenuToggleItem(null);
        item.CopySettingsFrom(ToggleButton.GetDefault(style));
        item.Height = 26;
        item.AutoSize.AutoWidthMode = AutoSizeMode.CalculateOnly;
        return item;
    }
}
