/*
 * Wrapping, tiled list box of texture thumbnails for choosing one texture. Each texture becomes a
 * 112 by 112 item whose tooltip is its file name, and any item whose texture equals the selected
 * one starts selected. The Texture property reads the selected item's texture. Setting it selects
 * the first item showing that texture, or no item when none matches.
 */
using Halfling;
using Halfling.Gui;
using System;
using System.Collections.Generic;
using System.Linq;
using GVector2 = Halfling.Geometry.Vector2;
using Halfling.Graphics;
using Garvetix.Gui;
namespace Garvetix.Game.Gui
{
    internal class TexturePicker : ListBox<TexturePicker.TextureItem>
    {
        public Texture Texture
        {
            get => SelectedWidget.ImageSprite.Texture;
            set => SelectedWidget = Children.FirstOrDefault((TextureItem c) => c.ImageSprite.Texture == value);
        }
        public TexturePicker(IEnumerable<Texture> textures, Texture selected)
        {
            if (textures == null)
            {
                throw new ArgumentNullException(nameof(textures));
            }
            Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
            Children.WidgetPadding = new GVector2(4f, 4f);
            foreach (var tex in textures)
            {
                var item = new TextureItem(tex, WidgetRules.Instance.ToolButton);
                item.Size = new GVector2(112f, 112f);
                item.ToolTips.Text = tex.CreateParams.FilePath.FilenameWithoutExtension;
                // Inserted at the image's index, this sprite with no sprite of its own lands
                // between the item's background sprite and its image in component order.
                item.Components.Insert(item.Components.IndexOf(item.ImageSprite), new Halfling.Gui.Components.Graphics.WidgetSingleSprite(item.StateNormalNineSlice, null));
                AddChild(item);
                if (tex == selected)
                {
                    item.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// List item that adds a white-tinted background sprite, bound to the normal-state nine
        /// slice, directly before its image in the component list.
        /// </summary>
        public class TextureItem : ImageListItem
        {
            public Halfling.Gui.Components.Graphics.WidgetSingleSprite BackgroundSprite
            {
                get;
            }
            /// <summary>
            /// An item styled like the picker's own, as a tool button.
            /// </summary>
            public TextureItem(Texture tex) : this(tex, WidgetRules.Instance.ToolButton)
            {
            }

            /// <summary>
            /// Because the background is inserted at the image's current index, it always sits
            /// immediately ahead of the image, whatever components the base constructor added.
            /// </summary>
            public TextureItem(Texture tex, ImageListItem copySettingsFrom) : base(tex, copySettingsFrom)
            {
                BackgroundSprite = new Halfling.Gui.Components.Graphics.WidgetSingleSprite(StateNormalNineSlice);
                BackgroundSprite.VertexColor = Color.White;
                Components.Insert(Components.IndexOf(ImageSprite), BackgroundSprite);
            }
        }
    }
}
