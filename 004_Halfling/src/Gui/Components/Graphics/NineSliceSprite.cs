using Halfling.Graphics;

namespace Halfling.Gui.Components.Graphics;

/// <summary>
/// One part of a nine-slice: a sprite that can take its settings from another sprite.
/// </summary>
public class NineSliceSprite : Sprite {

    /// <summary>
    /// Takes the material and the sprite values of another sprite.
    /// </summary>
    public void CopyFrom(ISprite sprite) {
        SetTo(sprite);
        UVRect = sprite.UVRect;
        VertexColor = sprite.VertexColor;
        Size = sprite.Size;
    }

    /// <summary>
    /// Shows the whole texture, at its size.
    /// </summary>
    public void CopyFrom(Texture? texture) {
        SetTo(null);
        CopySpriteFrom(texture);
        VertexColor = Color.White;
    }

    /// <summary>
    /// Same as CopyFrom; a null sprite leaves a blank one.
    /// </summary>
    public void CopySpriteFrom(ISprite? sprite) {
        if (sprite is null) {
            SetTo(null);
            UVRect = Quad.DefaultUVRect;
            VertexColor = Color.White;
            Size = default;
            return;
        }
        CopyFrom(sprite);
    }
}
