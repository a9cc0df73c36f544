/*
 * Shows how much of the Steam Cloud quota is in use. The constructor reads the quota once and puts
 * the used, total and free sizes in a tooltip. It then stacks a percentage label in the top half
 * above a matching progress bar in the bottom half.
 */
using Garvetix.Localization;
using Garvetix.Steamworks;
using Halfling.Geometry;
using Halfling.Gui;
using System;

namespace Garvetix.Gui
{
    class CloudStorageDisplay : SimpleBox
    {
        public CloudStorageDisplay()
        {
            Steam.GetCloudQuota(out ulong total, out ulong available);
            var used = total - available;
            // Fraction from 0 to 1: total 1000 and available 250 give used 750 and 0.75, and the
            // label shows 75. A zero total gives NaN.
            float usedPercent = (float)((double)used / total);
            NineSlice.Flags = NineSliceFlags.None;
            ToolTips.TextProvider = Strings.KeyStringFmt("CloudStorage/UsedTipFmt", used.ToFileSize(), total.ToFileSize(), available.ToFileSize());
            var usedLabel = new Label();
            usedLabel.PercentileRect = new Rect(0, 0, 100, 50);
            usedLabel.TextProvider = Strings.KeyStringFmt("CloudStorage/UsedFmt", usedPercent * 100);
            usedLabel.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            usedLabel.TextRenderer.FontSize = 14;
            usedLabel.TextRenderer.XmlFormatting = true; // noting to escape here.
            AddChild(usedLabel);
            var progress = new ProgressBar();
            progress.PercentileRect = new Rect(0, 50, 100, 50);
            progress.EmptyValue = 0;
            progress.FullValue = 1f;
            progress.Value = usedPercent;
            AddChild(progress);
        }
    }
}
