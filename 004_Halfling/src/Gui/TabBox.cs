using System;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A TabBox of scroll box pages, made from DefaultPageBox when a tab is added by name only.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TabBox : TabBox<ScrollBox> {

    private static TabBox? p_default;
    private static ScrollBox? p_defaultPageBox;
    private static ListItem? p_defaultTabButton;

    /// <summary>
    /// The template new TabBox() copies from: a LayoutBox look, with its tabs laid out left to
    /// right along the top, one always selected.
    /// </summary>
    public static new TabBox Default {
        get {
            if (p_default is null) {
                p_default = new TabBox(null);
                p_default.CopySettingsFrom(LayoutBox.Default);
                p_default.TabsListBox.CopySettingsFrom(ListBox.Default);
                p_default.TabsListBox.DockMode = DockMode.Top;
                p_default.TabsListBox.Height = 40;
                p_default.TabsListBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
                p_default.TabsListBox.MinSelected = 1;
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// The template of the pages made by AddTab: a scroll box filling the space under the tabs.
    /// </summary>
    public static ScrollBox DefaultPageBox {
        get {
            if (p_defaultPageBox is null) {
                p_defaultPageBox = new ScrollBox(ScrollBox.Default);
                p_defaultPageBox.AnchorRect = AnchorPresets.Fill;
            }
            return p_defaultPageBox;
        }
        set => p_defaultPageBox = value;
    }

    /// <summary>
    /// The template of the tabs made by AddTab: a list item with centered text.
    /// </summary>
    public static ListItem DefaultTabButton {
        get {
            if (p_defaultTabButton is null) {
                p_defaultTabButton = new ListItem(ListItem.Default);
                foreach (var renderer in new[] { p_defaultTabButton.StateNormalTextRenderer, p_defaultTabButton.StateHighlightedTextRenderer, p_defaultTabButton.StatePressedTextRenderer, p_defaultTabButton.StateDisabledTextRenderer, p_defaultTabButton.SelectedTextRenderer }) {
                    renderer.HAlignment = HAlignment.Center;
                }
            }
            return p_defaultTabButton;
        }
        set => p_defaultTabButton = value;
    }

    public TabBox(TabBox<ScrollBox>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public TabBox() : this(Default) {
    }

    /// <summary>
    /// Adds a tab named <paramref name="name"/> and returns its page, a new one made from
    /// DefaultPageBox when <paramref name="page"/> is null.
    /// </summary>
    public ScrollBox AddTab(ITextProvider name, ScrollBox? page = null) => AddTab(name, page ?? new ScrollBox(DefaultPageBox), out _);

    public ScrollBox AddTab(string name, ScrollBox? page) => AddTab(new SimpleTextProvider(name), page);

    public ScrollBox AddTab(ITextProvider name, out ListItem tab) => AddTab(name, new ScrollBox(DefaultPageBox), out tab);

    /// <summary>
    /// Like <see cref="AddTab(ITextProvider, out ListItem)"/>, its tab made from
    /// <paramref name="tabButton"/> instead of DefaultTabButton.
    /// </summary>
    public ScrollBox AddTab(ITextProvider name, out ListItem tab, ListItem tabButton) {
        if (tabButton is null) throw new ArgumentNullException(nameof(tabButton));

        var page = new ScrollBox(DefaultPageBox);
        tab = new ListItem(tabButton) { TextProvider = name };
        AddTab(tab, page);
        return page;
    }
}
