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

    public LayoutBox() : this(LayoutBox.Default) {
    }
}
