/*
 * Draws a single nine-slice that also decides the widget's desired size. The lazily built Default
 * template starts from Widget.Default, switches to static render mode and gets a light translucent
 * nine-slice with all parts drawn. The parameterless constructor copies that template, and
 * CopySettingsFrom hands the base copy plus a nine-slice copy to DoCopySettingsFrom.
 */
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A widget that only shows a nine-slice and rarely changes, so it renders in the static
/// performance mode.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class StaticWidget : Widget {

    private static StaticWidget? p_default;

    /// <summary>
    /// The template new StaticWidget() copies from: a plain light nine-slice.
    /// </summary>
    public static new StaticWidget Default {
        get {
            if (p_default is null) {
                // Passes a null source so the constructor does not read Default, which would
                // recurse while p_default is still null.
                p_default = new StaticWidget(null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.RenderSettings.PerformanceMode = RenderPerformanceMode.Static;
                p_default.NineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
                p_default.NineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
                p_default.NineSlice.Flags = NineSliceFlags.All;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public WidgetNineSlice NineSlice { get; }

    public StaticWidget(StaticWidget? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);
        // AutoSize takes its desired size from the nine-slice alone.
        AutoSize.DesiredSizeProvider = NineSlice;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    /// <summary>
    /// Reads Default, so the first such call builds the template.
    /// </summary>
    public StaticWidget() : this(Default) {
    }

    public void CopySettingsFrom(StaticWidget other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
        });
    }
}
