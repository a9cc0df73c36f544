using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// An entry of a context menu that toggles: a toggle button of the given style with an optional
/// icon.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuToggleItem : ToggleButton {

    public InnerRectProvider IconRectController { get; }

    /// <summary>
    /// Gets the icon, inactive until one is given.
    /// </summary>
    public WidgetSprite IconSprite { get; }

    /// <summary>
    /// Gets or sets whether clicking the item closes the menu category it is in.
    /// </summary>
    public bool CloseWhenClicked { get; set; } = true;

    public MenuToggleItem(Style style) : base(GetDefault(style)) {
        IconRectController = new InnerRectProvider(StateNormalNineSlice) { InnerRectMode = InnerRectMode.Right, InnerRectSize = new Geometry.Vector2(20f, 20f) };
        IconSprite = new WidgetSprite(IconRectController) { ScaleMode = SpriteScaleMode.Fit, SelfActive = false };
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), IconSprite);
        Height = 26;
    }

    public MenuToggleItem() : this(Style.CheckBox) {
    }
}
