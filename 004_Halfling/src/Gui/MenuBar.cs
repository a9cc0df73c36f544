using Halfling.Gui.Components.Children;
using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A bar of menu categories laid out left to right, as high as its contents.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuBar : LayoutBox {

    private static MenuBar? p_default;

    /// <summary>
    /// The template new MenuBar() copies from: a LayoutBox that stretches its children left to
    /// right and sizes its height to them.
    /// </summary>
    public static new MenuBar Default {
        get {
            if (p_default is null) {
                p_default = new MenuBar(null);
                p_default.CopySettingsFrom(LayoutBox.Default);
                p_default.AutoSize.AutoHeightMode = AutoSizeMode.Enable;
                p_default.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public MenuBar(LayoutBox<Widget, Widget>? copySettingsFrom) : base(copySettingsFrom) {
    }

    public MenuBar() : this(Default) {
    }
}
