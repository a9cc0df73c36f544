using Halfling.Input;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A ListBox of selectable buttons.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ListBox : ListBox<SelectableButton> {

    private static ListBox? p_default;

    /// <summary>
    /// The template new ListBox() copies from: a scroll box laid out top to bottom, one item
    /// selected at a time, a new selection replacing the old.
    /// </summary>
    public static new ListBox Default {
        get {
            if (p_default is null) {
                p_default = new ListBox((ListBox<SelectableButton>?)null);
                p_default.CopySettingsFrom(ScrollBox.Default);
                p_default.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
                p_default.MaxSelected = 1;
                p_default.MinSelected = 0;
                p_default.MaxSelectedMode = MaxSelectedMode.DeselectExisting;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public ListBox(ListBox<SelectableButton>? copySettingsFrom) : base(copySettingsFrom) {
    }

    /// <summary>
    /// Copies the settings of a list of any items, such as a TabBox's TabsListBox.
    /// </summary>
    public ListBox(ListBox<Widget> copySettingsFrom) : base((ListBox<SelectableButton>?)null) {
        CopySettingsFrom(copySettingsFrom);
    }

    public ListBox() : this(Default) {
    }
}
