using Halfling.Graphics;
using Halfling.Gui.Quick.WidgetModifiers;

namespace Halfling.Gui.Components.Menus;

/// <summary>
/// A quick gui modifier that sets the icon of a menu entry.
/// </summary>
public sealed record MenuIconModifier(ISprite Icon) : QuickWidgetModifier<IMenuWithIcon> {

    public override void Modify(IMenuWithIcon widget) {
        widget.IconSprite.CopySpriteFrom(Icon);
    }
}
