using Halfling.Graphics;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A SimpleBox of any widgets.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class SimpleBox : SimpleBox<Widget> {

    private static SimpleBox? p_default;

    /// <summary>
    /// The template new SimpleBox() copies from: a dark translucent background with a one unit
    /// lighter border, as LayoutBox's. Built with a null source so reading it does not recurse.
    /// </summary>
    public static new SimpleBox Default {
        get {
            if (p_default is null) {
                p_default = new SimpleBox(null);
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

    public SimpleBox(SimpleBox<Widget>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public SimpleBox() : this(Default) {
    }
}
