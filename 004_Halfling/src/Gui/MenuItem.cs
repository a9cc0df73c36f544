/*
 * MenuItem is a context-menu entry: a button with left-aligned text and an icon slot at its left.
 * Default builds a shared template once, from Button.Default, with a height of 26, padded text and
 * the icon switched off. The constructor creates the icon's rect provider and sprite and places
 * the sprite in Components just ahead of the normal-state text renderer. CopySettingsFrom copies
 * the button settings, then the icon's rect and sprite.
 */
using Halfling.Graphics.Text;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// An entry of a context menu: a button with its text at the left and an optional icon before it.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class MenuItem : Button {

    /// <summary>
    /// Cached template, built on the first read of Default; the setter replaces it for later new
    /// MenuItem() calls.
    /// </summary>
    private static MenuItem? p_default;

    public static new MenuItem Default {
        get {
            if (p_default is null) {
                // A null source skips copying, so building the template does not read Default
                // again and recurse.
                p_default = new MenuItem(null);
                p_default.CopySettingsFrom(Button.Default);
                p_default.Height = 26;
                p_default.AutoSize.AutoWidthMode = AutoSizeMode.CalculateOnly;
                p_default.IconSprite.SelfActive = false;
                p_default.IconSprite.ScaleMode = SpriteScaleMode.Fit;
                // Only the four state renderers are listed, so any other text renderer keeps the
                // button's alignment and padding.
                foreach (WidgetTextRenderer renderer in new[] { p_default.StateNormalTextRenderer, p_default.StateHighlightedTextRenderer, p_default.StatePressedTextRenderer, p_default.StateDisabledTextRenderer }) {
                    renderer.HAlignment = HAlignment.Left;
                    renderer.Padding = new Borders(26f, 0f, 6f, 0f);
                }
            }
            return p_default;
        }
        set => p_default = value;
    }

    /// <summary>
    /// Gets what places the icon: at the left, 20 units square.
    /// </summary>
    public InnerRectProvider IconRectController { get; }

    /// <summary>
    /// Gets the icon, inactive until one is given.
    /// </summary>
    public WidgetSprite IconSprite { get; }

    public MenuItem(MenuItem? copySettingsFrom) : base(null) {
        IconRectController = new InnerRectProvider(StateNormalNineSlice) { InnerRectMode = InnerRectMode.Left, InnerRectSize = new Geometry.Vector2(20f, 20f) };
        IconSprite = new WidgetSprite(IconRectController);
        // The icon goes at the text renderer's index, which places it ahead of that renderer in
        // Components.
        Components.Insert(Components.IndexOf(StateNormalTextRenderer), IconSprite);

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public MenuItem() : this(Default) {
    }

    public void CopySettingsFrom(MenuItem other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        // DoCopySettingsFrom takes the button-level copy and the callback that copies the icon's
        // rect provider and sprite.
        DoCopySettingsFrom<Button>(base.CopySettingsFrom, other, () => {
            IconRectController.CopySettingsFrom(other.IconRectController);
            IconSprite.CopySettingsFrom(other.IconSprite);
        });
    }
}
