using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Dialogs;

/// <summary>
/// A node of a tree: a row with a toggle that shows or hides the node's children and the node's
/// own selectable Item, with the children listed below it, indented; the children share the
/// node's selection group. Unless ManualShowToggle is set, the toggle can be clicked only while
/// there are children.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TreeItem<TSelf> : LayoutBox<TSelf>, ISelectableWidget
    where TSelf : TreeItem<TSelf> {

    private bool p_manualShowToggle;
    private ISelectionManager? _selectionManager;

    /// <summary>
    /// Gets the row holding ShowToggle and Item, docked at the top.
    /// </summary>
    public LayoutBox Header { get; }

    /// <summary>
    /// Gets the toggle that shows the children while selected.
    /// </summary>
    public ToggleButton ShowToggle { get; }

    /// <summary>
    /// Gets the node's own item: its text, its selection in a list.
    /// </summary>
    public ListItem Item { get; }

    /// <summary>
    /// Gets or sets whether the owner decides when ShowToggle can be clicked (and fills the
    /// children as it is toggled), instead of its following whether there are children.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ManualShowToggle {
        get => p_manualShowToggle;
        set {
            p_manualShowToggle = value;
            RefreshShowToggle();
        }
    }

    [Serialize(Optional = true)]
    public ITextProvider? TextProvider {
        get => Item.TextProvider;
        set => Item.TextProvider = value;
    }

    public TreeItem(TreeItem<TSelf>? copySettingsFrom) : base(null) {
        Header = new LayoutBox { DockMode = DockMode.Top, Height = 24, NineSlice = { Flags = NineSliceFlags.None } };
        ShowToggle = new ToggleButton(ToggleButton.Style.CheckBox) { DockMode = DockMode.Left, Width = 20 };
        Header.DockedChildren.Add(ShowToggle);
        Item = new ListItem { AnchorRect = AnchorPresets.Fill, Height = 0 };
        Header.AddChild(Item);
        DockedChildren.Add(Header);

        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        Children.BorderPadding = new Borders(20f, 0f, 0f, 0f);
        ComponentToggles[Children] = new SelectionStateToggle(ShowToggle.SelectionController, true);
        // The nodes below join the selection group this node is in.
        Children.ChildAdded += (_, e) => {
            RefreshShowToggle();
            if (e.Child is ISelectableWidget selectable) {
                selectable.SelectionManager = _selectionManager;
            }
        };
        Children.ChildRemoved += (_, e) => {
            RefreshShowToggle();
            if (e.Child is ISelectableWidget selectable) {
                selectable.SelectionManager = null;
            }
        };
        RefreshShowToggle();

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from TreeItem.Default, whatever the node type.
    /// </summary>
    public TreeItem() : this(null) {
        CopySettingsFrom(TreeItem.Default);
    }

    ISelectionManager? ISelectableWidget.SelectionManager {
        set {
            _selectionManager = value;
            Item.SelectionController.SelectionManager = value;
            foreach (var child in Children) {
                if (child is ISelectableWidget selectable) {
                    selectable.SelectionManager = value;
                }
            }
        }
    }

    public bool IsSelected {
        get => Item.IsSelected;
        set => Item.IsSelected = value;
    }

    public void CopySettingsFrom<T>(TreeItem<T> other)
        where T : TreeItem<T> {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(_ => base.CopySettingsFrom(other), other, () => {
            Header.CopySettingsFrom(other.Header);
            ShowToggle.CopySettingsFrom(other.ShowToggle);
            Item.CopySettingsFrom(other.Item);
            ManualShowToggle = other.ManualShowToggle;
        });
    }

    private void RefreshShowToggle() {
        if (!p_manualShowToggle) {
            ShowToggle.SelfInputActive = Children.Count != 0;
        }
    }
}
