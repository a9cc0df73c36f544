/*
 * A selectable tutorial button that shows a page's title. All four visual states share the same
 * edge-less frame and left-aligned, trimmed text. Before each draw while active, it pulses its
 * colour towards green until the page has been seen or the button is selected.
 */
using Garvetix.Gui;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using System;
using Garvetix.Game.Gui;
using Halfling;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Timing;

namespace Garvetix.Tutorials
{
    internal class TutorialButton : SelectableButton
    {
        /// <summary>
        /// Supplies the title and the IsSeen flag that stops the pulse.
        /// </summary>
        public TutorialPageRules Page { get; }

        public TutorialButton(TutorialPageRules page) : base(WidgetRules.Instance.TutorialButton)
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            Page = page;

            TextProvider = page.TitleKey;
            // Lets a selected button be deselected again.
            SelectionController.EnableDeselect = true;

            // All four states get identical frame and text settings, so changing state does not
            // shift the button's look.
            StateNormalNineSlice.Flags = NineSliceFlags.DisableEdges;
            StateHighlightedNineSlice.Flags = NineSliceFlags.DisableEdges;
            StatePressedNineSlice.Flags = NineSliceFlags.DisableEdges;
            StateDisabledNineSlice.Flags = NineSliceFlags.DisableEdges;

            AutoSize.AutoWidthMode = AutoSizeMode.Always;

            StateNormalTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateNormalTextRenderer.HAlignment = HAlignment.Left;
            StateNormalTextRenderer.OversizeMode = OversizeMode.TrimText;

            StateHighlightedTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateHighlightedTextRenderer.HAlignment = HAlignment.Left;
            StateHighlightedTextRenderer.OversizeMode = OversizeMode.TrimText;

            StatePressedTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StatePressedTextRenderer.HAlignment = HAlignment.Left;
            StatePressedTextRenderer.OversizeMode = OversizeMode.TrimText;

            StateDisabledTextRenderer.Padding = new Borders(5, 0, 10, 0);
            StateDisabledTextRenderer.HAlignment = HAlignment.Left;
            StateDisabledTextRenderer.OversizeMode = OversizeMode.TrimText;

            Height = 28;
            // Set to Dynamic; the colour scale can change every frame while pulsing.
            RenderSettings.PerformanceMode = RenderPerformanceMode.Dynamic;

            // Registers OnBeforeDraw to run before draws while the button is active.
            this.BeforeDrawWhileActive(OnBeforeDraw);
        }

        private void OnBeforeDraw(object sender, EventArgs e)
        {
            // Pulses only while the page is unseen and the button unselected.
            if (!IsSelected && !Page.IsSeen)
            {
                // w is a wave over App.Clock.Time that blends the colour from white towards a
                // green tint.
                float w = Mathx.Wave(App.Clock.Time, 1.0f);
                RenderSettings.ColorScale = Color.Lerp(Color.White, new Color(0, 1, 0, 2), w);
            }
            else
            {
                // Resets to white every draw, so selecting or seeing the page ends the pulse at
                // once.
                RenderSettings.ColorScale = Color.White;
            }
        }
    }
}
