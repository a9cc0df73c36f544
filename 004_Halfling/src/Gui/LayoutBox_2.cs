using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A box with a nine-slice background and two sets of children: DockedChildren, docked to the
/// box's edges in order, and Children, anchored (and optionally laid out) in the space the docked
/// children leave. Its desired size is what the docked children use plus what the children want.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class LayoutBox<TChild, TDockedChild> : Widget
    where TChild : Widget
    where TDockedChild : Widget {

    /// <summary>
    /// Gets the background.
    /// </summary>
    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the children docked to the box's edges.
    /// </summary>
    public WidgetDockedChildren<TDockedChild> DockedChildren { get; }

    /// <summary>
    /// Gets the children placed in the space left by the docked children.
    /// </summary>
    public WidgetLayoutChildren<TChild> Children { get; }

    public LayoutBox(LayoutBox<TChild, TDockedChild>? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        DockedChildren = new WidgetDockedChildren<TDockedChild>(this);
        Components.Add(DockedChildren);

        Children = new WidgetLayoutChildren<TChild>(DockedChildren);
        Components.Add(Children);

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, DockedChildren, Children);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Copies from LayoutBox.Default, whatever the child types.
    /// </summary>
    public LayoutBox() : this(null) {
        CopySettingsFrom(LayoutBox.Default);
    }

    /// <summary>
    /// Adds a child to Children.
    /// </summary>
    public void AddChild(TChild child) {
        Children.Add(child);
    }

    public void CopySettingsFrom<T1, T2>(LayoutBox<T1, T2> other)
        where T1 : Widget
        where T2 : Widget {

        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            DockedChildren.CopySettingsFrom(other.DockedChildren);
            Children.CopySettingsFrom(other.Children);
        });
    }
}
