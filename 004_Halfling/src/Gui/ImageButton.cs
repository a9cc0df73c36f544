using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A button that shows a sprite (and its text) inside its background. ImageRectController places
/// the sprite's rect within the button; the text takes what it leaves.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ImageButton : Button {

    private static ImageButton? p_default;

    /// <summary>
    /// The template new ImageButton(sprite) copies from: a plain button whose sprite is fitted
    /// into the middle.
    /// </summary>
    public static new ImageButton Default {
        get {
            if (p_default is null) {
                p_default = new ImageButton(null, null);
                p_default.CopySettingsFrom(Button.Default);
                p_default.ImageRectController.InnerRectMode = InnerRectMode.Fill;
                p_default.ImageSprite.ScaleMode = SpriteScaleMode.Fit;
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// Gets what places the sprite's rect inside the button.
    /// </summary>
    public InnerRectProvider ImageRectController { get; }

    public WidgetSprite ImageSprite { get; }

    public ImageButton(ISprite? sprite, ImageButton? copySettingsFrom) : base(null) {
        ImageRectController = new InnerRectProvider(StateNormalNineSlice);

        ImageSprite = new WidgetSprite(ImageRectController);
        // The sprite draws above the backgrounds and below the texts.
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), ImageSprite);

        AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Add,
            new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, StateNormalNineSlice, StateHighlightedNineSlice, StatePressedNineSlice, StateDisabledNineSlice),
            new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, ImageSprite, StateNormalTextRenderer));

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
        if (sprite is not null) {
            ImageSprite.CopySpriteFrom(sprite);
        }
    }

    public ImageButton(ISprite? sprite) : this(sprite, Default) {
    }

    public ImageButton() : this(null, Default) {
    }

    /// <summary>
    /// A button without a sprite, with the settings of <paramref name="copySettingsFrom"/>.
    /// </summary>
    public ImageButton(ImageButton? copySettingsFrom) : this(null, copySettingsFrom) {
    }

    public void CopySettingsFrom(ImageButton other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Button>(base.CopySettingsFrom, other, () => {
            ImageRectController.CopySettingsFrom(other.ImageRectController);
            ImageSprite.CopySettingsFrom(other.ImageSprite);
        });
    }
}
