/*
 * Builds one build-screen stat row and refreshes it from a UIStatTotals value. The constructor
 * creates the children once, all docked right and added in the order bar, icon, count label.
 * Update sets the bar's value and scale, tints the repeated block sprite from minimum toward
 * ideal, places the ideal marker, sets the shader fade range and fills the count text and tooltip.
 * The public properties only change what the next Update call does. Flash blinks the count label's
 * color in the background.
 */
using System;
using System.Linq;
using Garvetix.Extensions;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Scripting;
using Garvetix.Scripting.MoonSharp;
using Garvetix.Ships.Blueprints.Stats;
using Garvetix.ShipUtils;
using Garvetix.Sounds;
using Garvetix.Sounds.Mixer;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graph;
using Halfling.Graphics;
using Halfling.Graphics.Loaders;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Masking;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Widgets;
using Halfling.Input;
using Halfling.IO;
using Halfling.IO.Saving;
using Halfling.IO.Serialization;
using Halfling.IO.Serialization.Loading;
using Halfling.IO.Serialization.Saving;
using Halfling.Logic;
using Halfling.Numerics;
using Halfling.Numerics.Easing;
using Halfling.Scripting;
using Halfling.Timing;
using HalflingCore.Numerics;

namespace Garvetix.Game.Gui.Build;

internal class ShipStatBar : LayoutBox
{
    private readonly KeyString _statName;
    private readonly ProgressBar _bar;
    private readonly StaticWidget _ideal;
    private readonly Label _count;

    public BuildGuiRules Rules => GameApp.Rules.Game.GameGui.Build;

    /// <summary>
    /// Hides or shows the ideal marker, and Update also uses it to choose the tooltip that names
    /// the ideal value.
    /// </summary>
    public bool ShowIdeal { get => _ideal.SelfActive; set => _ideal.SelfActive = value; }

    public bool RoundToInts { get; set; }

    public Func<float, string>? ProvidedValueFormatter { get; set; }

    public string? CustomValueTextKey { get; set; }

    public string? CustomTooltipTextKey { get; set; }

    public Range<Color>? CustomStatBlockColorLerp { get; set; }

    public bool InvertColors { get; set; }

    public bool InvertBar { get; set; }

    /// <summary>
    /// Headroom for the bar scale: with ideal 10 and factor 1.5 the full value is 15 unless more
    /// than 15 is provided.
    /// </summary>
    public float IdealExtraSpaceFactor { get; set; } = 1.0f;

    public float BlocksPerValue { get; set; } = 1.0f;

    public bool FadePastIdeal { get; set; } = true;

    public ShipStatBar(KeyString statName, ISprite statSprite)
    {
        _statName = statName ?? throw new ArgumentNullException(nameof(statName));
        if (statSprite == null) throw new ArgumentNullException(nameof(statSprite));

        NineSlice.Flags = 0;
        Height = 32.0f;
        AutoSize.AutoWidthMode = AutoSizeMode.ContainedChildren;
        DockedChildren.ClipChildren = false;

        _bar = new ProgressBar(WidgetRules.Instance.StatBar);
        _bar.DockMode = DockMode.Right;
        _bar.Width = 150.0f;
        // The block sprite fills the progress area and repeats along U; Update sets the repeat
        // width so that the blocks line up with stat units.
        _bar.ProgressNineSlice.CenterSprite.CopyFrom(Rules.StatBlockSprite);
        _bar.ProgressSpriteUVs.UMode = SpriteUVMode.Repeat;
        _bar.ProgressSpriteUVs.Enabled = true;
        DockedChildren.Add(_bar);

        // Clips the progress fill to the bar's nine-slice outline.
        var progressMask = new NineSlicedMask(_bar.NineSlice);
        progressMask.CopySettingsFrom(WidgetRules.Instance.MaskedSimpleBox.ChildMask);
        _bar.AddMask(progressMask, _bar.ProgressNineSlice);

        _ideal = new StaticWidget(WidgetRules.Instance.IdealStatBar);
        // The marker is a child of the bar's nine-slice, so its anchor rect in Update is a
        // fraction of the bar.
        _bar.Components.Add(new WidgetSingleChild<StaticWidget>(_bar.NineSlice, _ideal));

        var icon = new Image(statSprite);
        icon.Width = 32.0f;
        icon.DockMode = DockMode.Right;
        DockedChildren.Add(icon);

        _count = new Label();
        _count.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
        _count.TextRenderer.HAlignment = HAlignment.Right;
        _count.TextRenderer.FontSize = 24;
        _count.TextRenderer.Padding = new Borders(10.0f, 0.0f, 0.0f, 0.0f);
        _count.DockMode = DockMode.Right;
        _count.AutoSize.AutoWidthMode = AutoSizeMode.ContainedChildren;
        DockedChildren.Add(_count);
    }

    public void Update(UIStatTotals stats)
    {
        if (RoundToInts)
        {
            // Subtracting 0.001 before the ceiling keeps float noise from adding a unit: ideal
            // 3.0004 stays 3, while 3.2 becomes 4. Provided is truncated toward zero, so 4.7
            // becomes 4.
            stats.Ideal = (float)Mathx.Ceiling(Mathx.Max(stats.Ideal - 0.001, 0.0));
            stats.Provided = (int)stats.Provided;
        }

        // Inverted bars show the distance from ideal: ideal 10 and provided 7 give 3.
        if (InvertBar)
            _bar.Value = Mathx.Abs(stats.Ideal - stats.Provided);
        else
            _bar.Value = stats.Provided;

        // The scale never falls below the provided value, so the fill cannot overflow: ideal 10,
        // factor 1.5 and provided 20 give 20.
        _bar.FullValue = Mathx.Max(stats.Provided, stats.Ideal * IdealExtraSpaceFactor);

        // Beta is where provided sits between minimum and ideal, so minimum 0, ideal 10 and
        // provided 5 give 0.5. When minimum equals ideal the range has zero width, and provided is
        // nudged one float step up, or down when inverted, so it falls on one side of it.
        var beta = InvertColors
                   ? 1.0f - Mathx.InverseLerp(stats.Minimum, stats.Ideal, stats.Minimum.Equals(stats.Ideal) ? Mathx.BitDecrement(stats.Provided) : stats.Provided)
                   : Mathx.InverseLerp(stats.Minimum, stats.Ideal, stats.Minimum.Equals(stats.Ideal) ? Mathx.BitIncrement(stats.Provided) : stats.Provided);
        var colorRange = CustomStatBlockColorLerp ?? Rules.StatBlockColorLerp;
        _bar.ProgressNineSlice.CenterSprite.VertexColor = Color.LerpHSVA(ref colorRange.Min, ref colorRange.Max, beta);
        if (FadePastIdeal)
        {
            // Both bounds are in block units: ideal 10 and provided 12 with 2 blocks per value
            // give 20 to 24.
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpFrom] = stats.Ideal * BlocksPerValue;
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpTo] = stats.Provided * BlocksPerValue;
        }
        else
        {
            // Infinity puts both bounds past any finite block position.
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpFrom] = float.PositiveInfinity;
            _bar.ProgressNineSlice.CenterSprite.GetShaderConstants()[ShaderConstantIDs.LerpTo] = float.PositiveInfinity;
        }

        // One repeat of the block sprite spans 1/BlocksPerValue of a stat unit on screen. Example:
        // a 150 px bar with full value 15 and 2 blocks per value gives 5 px per block. This
        // divides by FullValue, so a zero full value is treated as one to keep the width finite.
        var fullValue = _bar.FullValue != 0.0f ? _bar.FullValue : 1.0f;
        _bar.ProgressSpriteUVs.RepeatWidth = _bar.Fill.RectProvider.ScreenRect.Width / fullValue / BlocksPerValue;
        // Ideal 10 with full value 15 puts the marker at two thirds of the bar, with zero width
        // and full height.
        _ideal.AnchorRect = new Rect(stats.Ideal / fullValue, 0.0f, 0.0f, 1.0f);

        // A custom key receives provided, ideal, minimum and capacity in that order. Otherwise the
        // formatter is used, and plain ToString when no formatter is set.
        if (CustomValueTextKey is not null)
            _count.Text = Strings.FormatText(CustomValueTextKey, stats.Provided, stats.Ideal, stats.Minimum, stats.Capacity);
        else
            _count.Text = ProvidedValueFormatter?.Invoke(stats.Provided) ?? stats.Provided.ToString();

        // The tooltip comes from the custom key first, then from the ideal format when the marker
        // is shown, and otherwise from the stat name alone.
        if (CustomTooltipTextKey is not null)
            ToolTips.Text = Strings.FormatText(CustomTooltipTextKey, stats.Provided, stats.Ideal, stats.Minimum, stats.Capacity);
        else if (ShowIdeal)
            ToolTips.Text = Strings.FormatText(
                "BuildBox/StatBarTipIdealFmt",
                _statName.Text, ProvidedValueFormatter?.Invoke(stats.Ideal) ?? stats.Ideal.ToString());
        else
            ToolTips.Text = Strings.FormatText(
                "BuildBox/StatBarTipFmt",
                _statName.Text);
    }

    /// <summary>
    /// Runs as a fire-and-forget async void, so callers cannot await it. Each cycle sets the flash
    /// color, waits, restores the default label color and waits again, taking 2 × flashCount
    /// intervals in all, and a count of zero does nothing. Calls that overlap interleave their
    /// color changes.
    /// </summary>
    public async void Flash(Color flashColor, int flashCount, Time flashInterval)
    {
        for (var i = 0; i < flashCount; ++i)
        {
            _count.TextRenderer.Color = flashColor;
            await App.Clock.UntilElapsed(flashInterval);
            _count.TextRenderer.Color = WidgetRules.Instance.Label.TextRenderer.Color;
            await App.Clock.UntilElapsed(flashInterval);
        }
    }
}
