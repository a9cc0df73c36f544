using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A box with a nine-slice background and Children of one widget type, anchored inside the
/// background. Its desired size is the background's plus what the children want.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class SimpleBox<TChild> : Widget
    where TChild : Widget {

    /// <summary>
    /// Gets the background.
    /// </summary>
    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the children, placed inside the background.
    /// </summary>
    public WidgetChildren<TChild> Children { get; }

    public SimpleBox(SimpleBox<TChild>? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        Children = new WidgetChildren<TChild>(NineSlice);
        Components.Add(Children);

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, NineSlice, Children);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from SimpleBox.Default, whatever the child type.
    /// </summary>
    public SimpleBox() : this(null) {
        CopySettingsFrom(SimpleBox.Default);
    }

    /// <summary>
    /// Adds a child to Children.
    /// </summary>
    public void AddChild(TChild child) {
        Children.Add(child);
    }

    public void CopySettingsFrom<T>(SimpleBox<T> other)
        where T : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            Children.CopySettingsFrom(other.Children);
        });
    }
}
