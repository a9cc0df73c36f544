/*
 * Supplies the thin line placed between groups of menu entries. new MenuSeparator() copies its
 * settings from a static Default template, which is built on first read: a 5 unit high image that
 * stretches a 1 by 1 translucent grey sprite and sets up a nine-slice.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A thin line between groups of menu entries.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuSeparator : Image {

    private static MenuSeparator? p_default;

    public static new MenuSeparator Default {
        get {
            // The template is built once and then cached. Assigning Default replaces it, and only
            // separators created after that copy from the new one.
            if (p_default is null) {
                p_default = new MenuSeparator(null);
                p_default.CopySettingsFrom(Image.Default);
                p_default.Height = 5;
                p_default.Sprite.CopySpriteFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), new Geometry.Vector2(1f, 1f), Quad.DefaultUVRect));
                p_default.Sprite.ScaleMode = SpriteScaleMode.Stretch;
                p_default.NineSlice.SelfActive = true;
                p_default.NineSlice.Flags = NineSliceFlags.None;
                p_default.NineSlice.Borders = new Borders(4f, 2f, 4f, 2f);
            }
            return p_default;
        }
        set => p_default = value;
    }

    public MenuSeparator(MenuSeparator? copySettingsFrom) : base(null, copySettingsFrom) {
    }

    public MenuSeparator() : this(Default) {
    }
}
