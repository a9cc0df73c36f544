using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A LayoutBox of any widgets.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class LayoutBox : LayoutBox<Widget> {

    private static LayoutBox? p_default;

    /// <summary>
    /// The template new LayoutBox() copies from: a dark translucent background with a one unit
    /// lighter border. Built with a null source so reading it does not recurse.
    /// </summary>
    public static new LayoutBox Default {
        get {
            if (p_default is null) {
                p_default = new LayoutBox(null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.NineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
                p_default.NineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.2f, 0.2f, 0.2f, 0.8f), default, default));
                p_default.NineSlice.Borders = new Borders(1f);
                p_default.NineSlice.Flags = NineSliceFlags.All;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public LayoutBox(LayoutBox<Widget, Widget>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public LayoutBox() : this(Default) {
    }
}
