using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A row of a list: a selectable button with its text at the left.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ListItem : SelectableButton {

    private static ListItem? p_default;

    /// <summary>
    /// The template new ListItem() copies from: a 30 unit high selectable button with left-aligned
    /// text.
    /// </summary>
    public static new ListItem Default {
        get {
            if (p_default is null) {
                p_default = new ListItem(null);
                p_default.CopySettingsFrom(SelectableButton.Default);
                p_default.Height = 30;
                foreach (WidgetTextRenderer renderer in new[] { p_default.StateNormalTextRenderer, p_default.StateHighlightedTextRenderer, p_default.StatePressedTextRenderer, p_default.StateDisabledTextRenderer, p_default.SelectedTextRenderer }) {
                    renderer.HAlignment = HAlignment.Left;
                    renderer.Padding = new Borders(5f, 0f, 5f, 0f);
                }
            }
            return p_default;
        }
        set => p_default = value;
    }

    public ListItem(ListItem? copySettingsFrom) : base(null) {
        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ListItem() : this(Default) {
    }

    public void CopySettingsFrom(ListItem other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        CopySettingsFrom((SelectableButton)other);
    }
}
