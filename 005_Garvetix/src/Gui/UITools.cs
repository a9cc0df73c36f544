/*
 * Helpers that lay out settings-style rows: a widget placed beside an optional label in a
 * fixed-height box.
 */
using System;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Gui
{
    static class UITools
    {
        /// <summary>
        /// The row is split by percentage: the label takes labelPercWidth and the widget the rest.
        /// For example, 30 puts the label in the first 30% and the widget at 30% with a width of
        /// 70%.
        /// </summary>
        public static SimpleBox WrapInLabeledBox(Widget toWrap, ITextProvider? label = null,
            float labelPercWidth = 50, float height = 32)
        {
            if (toWrap == null)
                throw new ArgumentNullException(nameof(toWrap));

            var box = new SimpleBox();
            box.Height = height;
            box.NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;

            // Without a label the label's part of the row stays empty, so the widget still lines
            // up with the labelled rows.
            if (label != null)
            {
                var lbl = new Label();
                lbl.PercentileWidth = labelPercWidth;
                // The label is capped at 32 high, so in a 48-high row the label stays 32 while the
                // widget fills all 48.
                lbl.Height = Mathx.Min(height, 32);
                lbl.TextProvider = label;
                box.AddChild(lbl);
            }

            toWrap.PercentileLeft = labelPercWidth;
            toWrap.PercentileWidth = 100 - labelPercWidth;
            toWrap.Height = height;
            box.AddChild(toWrap);

            return box;
        }
    }
}
