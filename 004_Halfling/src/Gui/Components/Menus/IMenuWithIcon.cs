using Halfling.Gui.Components.Graphics;

namespace Halfling.Gui.Components.Menus;

/// <summary>
/// A menu entry that shows an icon beside its text.
/// </summary>
public interface IMenuWithIcon {

    /// <summary>
    /// Gets the sprite that draws the icon.
    /// </summary>
    WidgetSprite IconSprite { get; }
}
