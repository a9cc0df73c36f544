/*
 * A list entry for one tutorial page, titled with the page's title key and drawn with the same
 * top-edge frame and left-aligned padded text in all four button states. Before each draw while
 * active, it tints itself toward green over time until the page has been seen or the entry is
 * selected, then draws at plain white.
 */
using System;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Timing;

namespace Garvetix.Tutorials
{
    class TutorialItem : ListItem
    {
        public TutorialPageRules Page { get; }

        public TutorialItem(TutorialPageRules page)
            : base(WidgetRules.Instance.TutorialItem)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));

            Page = page;

            TextProvider = page.TitleKey;

            StateNormalNineSlice.Flags    = NineSliceFlags.Top;
            StateHighlightedNineSlice.Flags = NineSliceFlags.Top;
            StatePressedNineSlice.Flags   = NineSliceFlags.Top;
            StateDisabledNineSlice.Flags = NineSliceFlags.Top;

            // The same padding, alignment and oversize mode are repeated for every state so the
            // title stays in the same place whichever state is drawn.
            StateNormalTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateNormalTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            StateNormalTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Whole;

            StateHighlightedTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateHighlightedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            StateHighlightedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Whole;

            StatePressedTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StatePressedTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            StatePressedTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Whole;

            StateDisabledTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateDisabledTextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            StateDisabledTextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.Whole;

            Height                         = 28;
            RenderSettings.PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.OutputSameSize;

            this.BeforeDrawWhileActive(OnBeforeDraw);
        }

        private void OnBeforeDraw(object sender, EventArgs e)
        {
            // The tint applies only to unselected entries whose page is not yet marked seen; once
            // IsSeen is set, for example by selecting the page in the dialog, the else branch
            // resets the color scale on each draw.
            if (!IsSelected && !Page.IsSeen)
            {
                float t = Mathx.Wave((float)App.Clock.Time, 1.0f);
                RenderSettings.ColorScale = Halfling.Graphics.Color.Lerp(Halfling.Graphics.Color.White, new Halfling.Graphics.Color(0.0f, 1.0f, 0.0f, 2.0f), t);
            }
            else
            {
                RenderSettings.ColorScale = Halfling.Graphics.Color.White;
            }
         
        }
    }
}
