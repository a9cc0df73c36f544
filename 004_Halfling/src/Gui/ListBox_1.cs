using Halfling.Gui.Components;
using Halfling.Gui.Components.Selection;
using Halfling.Input;
using Halfling.Serialization;
using System;
using System.Linq;

namespace Halfling.Gui;

/// <summary>
/// A scroll box of selectable items, laid out top to bottom by default. Its SelectionManager
/// groups the selection of every child that is an ISelectableWidget: at most MaxSelected are
/// selected at once, and no fewer than MinSelected once reached.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ListBox<TChild> : ScrollBox<TChild>
    where TChild : Widget {

    /// <summary>
    /// Something that holds a list box (a drop list, a tab box).
    /// </summary>
    public interface IHasListBox {

        ListBox<TChild> ListBox { get; }
    }

    /// <summary>
    /// Gets the group of the children's selections.
    /// </summary>
    public SelectionManager SelectionManager { get; } = new SelectionManager();

    [Serialize(Optional = true)]
    public int MaxSelected {
        get => SelectionManager.MaxSelected;
        set => SelectionManager.MaxSelected = value;
    }

    [Serialize(Optional = true)]
    public int MinSelected {
        get => SelectionManager.MinSelected;
        set => SelectionManager.MinSelected = value;
    }

    [Serialize(Optional = true)]
    public MaxSelectedMode MaxSelectedMode {
        get => SelectionManager.MaxSelectedMode;
        set => SelectionManager.MaxSelectedMode = value;
    }

    /// <summary>
    /// Gets the first selected child, or null; setting one selects it (null clears the selection).
    /// A child that selects through a widget of its own (a tree item's Item) is the one got.
    /// </summary>
    public TChild? SelectedWidget {
        get => SelectionManager.Select(OwningChild).FirstOrDefault(c => c != null);
        set {
            if (value is null) {
                SelectionManager.ClearSelected();
            }
            else if (value is ISelectableWidget selectable) {
                selectable.IsSelected = true;
            }
        }
    }

    private static TChild? OwningChild(Widget? widget) {
        for (; widget != null; widget = (widget.Parent as WidgetComponent)?.Widget)
            if (widget is TChild child)
                return child;
        return null;
    }

    public ListBox(ListBox<TChild>? copySettingsFrom) : base(null) {
        Children.ChildAdded += (_, e) => {
            if (e.Child is ISelectableWidget selectable) {
                selectable.SelectionManager = SelectionManager;
            }
        };
        Children.ChildRemoved += (_, e) => {
            if (e.Child is ISelectableWidget selectable) {
                selectable.SelectionManager = null;
            }
        };

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies the settings of a list of any items, such as a shared list box template.
    /// </summary>
    public ListBox(ListBox<Widget>? copySettingsFrom) : this((ListBox<TChild>?)null) {
        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from ListBox.Default, whatever the child type.
    /// </summary>
    public ListBox() : this((ListBox<TChild>?)null) {
        CopySettingsFrom(ListBox.Default);
    }

    public void CopySettingsFrom<T>(ListBox<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(_ => base.CopySettingsFrom(other), other, () => {
            MaxSelected = other.MaxSelected;
            MinSelected = other.MinSelected;
            MaxSelectedMode = other.MaxSelectedMode;
        });
    }
}
