using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A row of a list that shows a sprite: a list item with an image, placed as in an ImageButton.
/// While selected and not hovered or pressed, it shows SelectedNineSlice and SelectedTextRenderer.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ImageListItem : ListItem {

    private static ImageListItem? p_default;

    public static new ImageListItem Default {
        get {
            if (p_default is null) {
                p_default = new ImageListItem(null, null);
                p_default.CopySettingsFrom(ListItem.Default);
                p_default.ImageRectController.InnerRectMode = InnerRectMode.Fill;
                p_default.ImageSprite.ScaleMode = SpriteScaleMode.Fit;
                p_default.SelectedNineSlice.CopySettingsFrom(p_default.StatePressedNineSlice);
                p_default.SelectedTextRenderer.CopySettingsFrom(p_default.StatePressedTextRenderer);
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// Gets what places the sprite's rect inside the item.
    /// </summary>
    public InnerRectProvider ImageRectController { get; }

    public WidgetSprite ImageSprite { get; }

    public ImageListItem(ISprite? sprite, ImageListItem? copySettingsFrom) : base(null) {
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

    public ImageListItem(ISprite? sprite) : this(sprite, Default) {
    }

    public ImageListItem() : this(null, Default) {
    }

    /// <summary>
    /// An item without a sprite, with the settings of <paramref name="copySettingsFrom"/>.
    /// </summary>
    public ImageListItem(ImageListItem? copySettingsFrom) : this(null, copySettingsFrom) {
    }

    public void CopySettingsFrom(ImageListItem other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<ListItem>(base.CopySettingsFrom, other, () => {
            ImageRectController.CopySettingsFrom(other.ImageRectController);
            ImageSprite.CopySettingsFrom(other.ImageSprite);
        });
    }
}
