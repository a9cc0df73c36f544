using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A sprite on an optional nine-slice background. Its desired size is the background's borders
/// plus the sprite's size.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class Image : Widget {

    private static Image? p_default;

    /// <summary>
    /// The template new Image() copies from: no background, the sprite fitted into the widget.
    /// </summary>
    public static new Image Default {
        get {
            if (p_default is null) {
                p_default = new Image(null, null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.NineSlice.SelfActive = false;
                p_default.Sprite.ScaleMode = SpriteScaleMode.Fit;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public WidgetNineSlice NineSlice { get; }

    /// <summary>
    /// Gets the sprite, drawn inside the background's borders.
    /// </summary>
    public WidgetSprite Sprite { get; }

    public Image(ISprite? sprite, Image? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        Sprite = new WidgetSprite(NineSlice);
        Components.Add(Sprite);

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add, NineSlice, Sprite);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
        if (sprite is not null) {
            Sprite.CopySpriteFrom(sprite);
        }
    }

    public Image(ISprite? sprite) : this(sprite, Default) {
    }

    public Image() : this(null, Default) {
    }

    /// <summary>
    /// An image without a sprite, with the settings of <paramref name="copySettingsFrom"/>.
    /// </summary>
    public Image(Image? copySettingsFrom) : this(null, copySettingsFrom) {
    }

    public void CopySettingsFrom(Image other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            Sprite.CopySettingsFrom(other.Sprite);
        });
    }
}
