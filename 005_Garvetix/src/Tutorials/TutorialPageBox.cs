/*
 * Lays out one tutorial page as a vertical stack with 10-unit borders and 10-unit gaps, adding
 * widgets for the entries in the page's order. Each entry's widget depends on which of its two
 * optional parts are set: text and image become a row with the image on the left and the text
 * beside it, text alone becomes a label, and an image alone becomes an image widget. An entry with
 * neither part adds nothing.
 */
using Halfling.Geometry;
using System;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Garvetix.Gui;
using Garvetix.Localization;

namespace Garvetix.Tutorials
{
    class TutorialPageBox : LayoutBox
    {
        public TutorialPageBox(TutorialPageRules page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));

            AutoSize.AutoHeightMode = AutoSizeMode.MinSetMaxSet;
            NineSlice.Flags = NineSliceFlags.None;
            Children.BorderPadding          = new Borders(10);
            Children.WidgetPadding          = new Vector2(0, 10);
            Children.LayoutAlgorithm        = LayoutAlgorithms.StretchTopToBottom;

            foreach (var entry in page.Entries)
            {
                if (entry.TextKey != null && entry.Image != null)
                {
                    // The row's minimum height is the sprite height plus 2, e.g. 48 + 2 = 50 for a
                    // 64×48 sprite.
                    var layout = new LayoutBox
                    {
                        NineSlice = { Flags = NineSliceFlags.None },
                        AutoSize =
                        {
                            AutoHeightMode = AutoSizeMode.MinSetMaxSet,
                            MinHeight = entry.Image.Size.Y + 2
                        }
                    };
                    AddChild(layout);

                    // Docked left at the sprite width plus 2 (66 for the same 64×48 sprite), so
                    // the label docked after it sits to its right.
                    var image = new Image(entry.Image)
                    {
                        DockMode = DockMode.Left,
                        Width = entry.Image.Size.X + 2,
                        NineSlice =
                        {
                            SelfActive = true,
                            Flags = NineSliceFlags.None,
                        },
                        Sprite = { ScaleMode = SpriteScaleMode.Fit },
                    };
                    layout.DockedChildren.Add(image);

                    // The left padding of 10 keeps the text off the image; text-only entries below
                    // use the same text settings.
                    var label = new Label
                    {
                        TextProvider = entry.TextKey,
                        AutoSize = { AutoHeightMode = AutoSizeMode.MinSetMaxSet },
                        DockMode = DockMode.Top,
                        TextRenderer =
                        {
                            XmlFormatting = true,
                            HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                            VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                            Padding = new Borders(10, 0, 0, 0),
                        },
                    };
                    layout.DockedChildren.Add(label);
                }
                else if (entry.TextKey != null)
                {
                    var label = new Label
                    {
                        TextProvider = entry.TextKey,
                        AutoSize = { AutoHeightMode = AutoSizeMode.MinSetMaxSet },
                        TextRenderer =
                        {
                            XmlFormatting = true,
                            HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                            VAlignment = Halfling.Graphics.Text.VAlignment.Top,
                            Padding = new Borders(10, 0, 0, 0),
                        },
                    };
                    AddChild(label);
                }
                else if (entry.Image != null)
                {
                    // A standalone image is sized to exactly the sprite's height, without the
                    // extra 2 units given to an image in a combined row.
                    var image = new Image(entry.Image)
                    {
                        Sprite = { ScaleMode = SpriteScaleMode.Fit },
                        Height = entry.Image.Size.Y,
                    };
                    AddChild(image);
                }
            }
        }
    }
}
