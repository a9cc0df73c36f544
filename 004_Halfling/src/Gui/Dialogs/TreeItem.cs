using Halfling.Serialization;

namespace Halfling.Gui.Dialogs;

/// <summary>
/// A tree node whose children are tree nodes of this kind.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class TreeItem : TreeItem<TreeItem> {

    private static TreeItem? p_default;

    /// <summary>
    /// The template new TreeItem() copies from: no background, the box growing with its children.
    /// </summary>
    public static new TreeItem Default {
        get {
            if (p_default is null) {
                p_default = new TreeItem(null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.NineSlice.Flags = NineSliceFlags.None;
                p_default.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public TreeItem(TreeItem<TreeItem>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public TreeItem() : this(Default) {
    }
}
