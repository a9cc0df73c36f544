using Halfling.Serialization;

namespace Halfling.Gui;

/// <summary>
/// A GUI root whose root widget is a LayoutBox filling the UI space, with an invisible background.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class GuiRoot : GuiRoot<LayoutBox> {

    public GuiRoot(LayoutBox? rootWidget, bool autoClear = false) : base(rootWidget ?? CreateRootWidget(), autoClear) {
    }

    public GuiRoot() : this(null) {
    }

    private static LayoutBox CreateRootWidget() {
        var box = new LayoutBox(null) { Name = "RootWidget", AnchorRect = AnchorPresets.Fill };
        box.NineSlice.SelfActive = false;
        return box;
    }
}
