using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using System;
using System.Collections.Generic;

namespace Halfling.Gui;

/// <summary>
/// A LayoutBox of pages with a list of tabs docked at its top: selecting a tab shows its page and
/// hides the others. The first tab added is selected.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TabBox<TPage> : LayoutBox<TPage>
    where TPage : Widget {

    private readonly Dictionary<Widget, TPage> _pages = new Dictionary<Widget, TPage>();

    /// <summary>
    /// Gets the list of tabs, docked at the top.
    /// </summary>
    public ListBox<Widget> TabsListBox { get; }

    public TabBox(TabBox<TPage>? copySettingsFrom) : base(null) {
        TabsListBox = new ListBox<Widget>(null);
        TabsListBox.SelectionManager.WidgetSelected += (_, e) => SetPageShown(e.Widget, true);
        TabsListBox.SelectionManager.WidgetDeselected += (_, e) => SetPageShown(e.Widget, false);
        DockedChildren.Add(TabsListBox);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from TabBox.Default, whatever the page type.
    /// </summary>
    public TabBox() : this(null) {
        CopySettingsFrom(TabBox.Default);
    }

    /// <summary>
    /// Adds a tab (a selectable widget) and the page it shows.
    /// </summary>
    public void AddTab(Widget tab, TPage page) {
        if (tab is null) throw new ArgumentNullException(nameof(tab));
        if (page is null) throw new ArgumentNullException(nameof(page));

        _pages[tab] = page;
        page.SelfActive = false;
        AddChild(page);
        TabsListBox.Children.Add(tab);
        if (TabsListBox.SelectedWidget is null) {
            TabsListBox.SelectedWidget = tab;
        }
    }

    /// <summary>
    /// Adds a tab named <paramref name="name"/>, made from TabBox.DefaultTabButton, for the page.
    /// </summary>
    public TPage AddTab(ITextProvider name, TPage page, out ListItem tab) {
        tab = new ListItem(TabBox.DefaultTabButton) { TextProvider = name };
        AddTab(tab, page);
        return page;
    }

    public void CopySettingsFrom<T>(TabBox<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(_ => base.CopySettingsFrom(other), other, () => {
            TabsListBox.CopySettingsFrom(other.TabsListBox);
        });
    }

    private void SetPageShown(Widget tab, bool shown) {
        if (_pages.TryGetValue(tab, out TPage? page)) {
            page.SelfActive = shown;
        }
    }
}
