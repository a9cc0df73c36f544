using Halfling.Graphics;
using Halfling.Gui.Components.Rects;

namespace Halfling.Gui.Components.Graphics;

/// <summary>
/// A widget sprite made with its sprite: one image drawn in the given rect.
/// </summary>
public class WidgetSingleSprite : WidgetSprite {

    public WidgetSingleSprite(IRectProvider rectProvider, ISprite? sprite = null) : base(rectProvider) {
        CopySpriteFrom(sprite);
    }
}
