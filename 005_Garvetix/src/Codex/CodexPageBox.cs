using System;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;

namespace Garvetix.Codex
{
    /// <summary>
    /// Shows one codex page: each entry fills the box, drawn in the page's order so later entries
    /// lie over earlier ones (an image with its text on top, for example).
    /// </summary>
    class CodexPageBox : SimpleBox
    {
        public CodexPageRules Page { get; }

        public CodexPageBox(CodexPageRules page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));
            Page = page;
            NineSlice.Flags = NineSliceFlags.None;

            foreach (var entry in page.Entries ?? Array.Empty<CodexPageEntryRules>())
            {
                if (entry.Image != null)
                {
                    var image = new Image(entry.Image);
                    image.AnchorRect = AnchorPresets.Fill;
                    image.Sprite.ScaleMode = SpriteScaleMode.Fit;
                    AddChild(image);
                }
                if (entry.TextKey != null)
                {
                    var text = new Label();
                    text.AnchorRect = AnchorPresets.Fill;
                    text.TextProvider = entry.TextKey;
                    text.TextRenderer.HAlignment = HAlignment.Left;
                    text.TextRenderer.VAlignment = VAlignment.Top;
                    text.TextRenderer.OversizeMode = OversizeMode.Wrap;
                    text.TextRenderer.XmlFormatting = true;
                    AddChild(text);
                }
            }
        }
    }
}
