using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A LayoutBox whose Children are of one widget type and whose docked children are any widgets.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class LayoutBox<TChild> : LayoutBox<TChild, Widget>
    where TChild : Widget {

    public LayoutBox(LayoutBox<TChild, Widget>? copySettingsFrom) : base(copySettingsFrom) {
    }

    /// <summary>
    /// Copies from LayoutBox.Default, whatever the child type.
    /// </summary>
    public LayoutBox() : this(null) {
        CopySettingsFrom(LayoutBox.Default);
    }
}
