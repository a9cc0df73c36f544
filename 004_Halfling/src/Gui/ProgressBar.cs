using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Values;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A bar filled in proportion to Value between EmptyValue and FullValue: the fill nine-slice
/// covers that share of the background, from the left by default.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ProgressBar : Widget, IRangedValueProvider<float> {

    private static ProgressBar? p_default;

    /// <summary>
    /// The template new ProgressBar() copies from: a dark background filled with white from the
    /// left, empty at 0 and full at 1.
    /// </summary>
    public static new ProgressBar Default {
        get {
            if (p_default is null) {
                p_default = new ProgressBar(null);
                p_default.CopySettingsFrom(Widget.Default);
                p_default.Height = 20;
                p_default.NineSlice.CopyBordersFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
                p_default.NineSlice.CenterSprite.CopyFrom(new Sprite(null, new Color(0.2f, 0.2f, 0.2f, 0.8f), default, default));
                p_default.NineSlice.Borders = new Borders(1f);
                p_default.FillNineSlice.CenterSprite.CopyFrom(new Sprite(null, Color.White, default, default));
                p_default.FillNineSlice.Flags = NineSliceFlags.Center;
            }
            return p_default;
        }
        set => p_default = value;
    }

    public event EventHandler<ValueChangedEventArgs<float>>? ValueChanged;
    public event EventHandler<ValueChangedEventArgs<float>>? MinValueChanged;
    public event EventHandler<ValueChangedEventArgs<float>>? MaxValueChanged;

    private float p_value;
    private float p_emptyValue;
    private float p_fullValue = 1f;

    /// <summary>Gets the background.</summary>
    public WidgetNineSlice NineSlice { get; }

    /// <summary>Gets what works out the filled part of the background.</summary>
    public FilledRectProvider FillRectController { get; }

    /// <summary>Gets the fill, drawn over the filled part.</summary>
    public WidgetNineSlice FillNineSlice { get; }

    public WidgetNineSlice ProgressNineSlice => FillNineSlice;

    public WidgetNineSlice Fill => FillNineSlice;

    /// <summary>
    /// Gets the UV settings of the fill's center sprite, measured against the whole bar: with
    /// UMode Repeat the texture repeats every RepeatWidth across the bar, so a growing fill
    /// uncovers more repeats instead of stretching one. Off until Enabled is set.
    /// </summary>
    public WidgetSpriteUVManager ProgressSpriteUVs { get; }

    [Serialize(Optional = true)]
    public float Value {
        get => p_value;
        set {
            if (value != p_value) {
                float old = p_value;
                p_value = value;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, value));
            }
        }
    }

    /// <summary>Gets or sets the value at which the bar is empty.</summary>
    [Serialize(Optional = true)]
    public float EmptyValue {
        get => p_emptyValue;
        set {
            if (value != p_emptyValue) {
                float old = p_emptyValue;
                p_emptyValue = value;
                MinValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, value));
            }
        }
    }

    /// <summary>Gets or sets the value at which the bar is full.</summary>
    [Serialize(Optional = true)]
    public float FullValue {
        get => p_fullValue;
        set {
            if (value != p_fullValue) {
                float old = p_fullValue;
                p_fullValue = value;
                MaxValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, value));
            }
        }
    }

    float IRangedValueProvider<float>.MinValue => EmptyValue;

    float IRangedValueProvider<float>.MaxValue => FullValue;

    public ProgressBar(ProgressBar? copySettingsFrom) : base(null) {
        NineSlice = new WidgetNineSlice(this);
        Components.Add(NineSlice);

        FillRectController = new FilledRectProvider(NineSlice, this);
        FillNineSlice = new WidgetNineSlice(FillRectController);
        Components.Add(FillNineSlice);

        ProgressSpriteUVs = new WidgetSpriteUVManager(FillNineSlice, NineSlice, new FillCenterSprite(FillNineSlice), enabled: false);

        AutoSize.DesiredSizeProvider = NineSlice;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ProgressBar() : this(Default) {
    }

    public void CopySettingsFrom(ProgressBar other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<Widget>(base.CopySettingsFrom, other, () => {
            NineSlice.CopySettingsFrom(other.NineSlice);
            FillNineSlice.CopySettingsFrom(other.FillNineSlice);
            FillRectController.CopySettingsFrom(other.FillRectController);
            ProgressSpriteUVs.CopySettingsFrom(other.ProgressSpriteUVs);
            EmptyValue = other.EmptyValue;
            FullValue = other.FullValue;
        });
    }

    /// <summary>
    /// The fill's center sprite as the UV manager sees it: a new UV rect also rebuilds the fill's
    /// quads, which copy the UVs when they are made.
    /// </summary>
    private sealed class FillCenterSprite : IWidgetSprite {

        private readonly WidgetNineSlice _fill;

        public FillCenterSprite(WidgetNineSlice fill) {
            _fill = fill;
        }

        public Rect UVRect {
            get => _fill.CenterSprite.UVRect;
            set {
                _fill.CenterSprite.UVRect = value;
                _fill.InvalidateSprites();
            }
        }
    }
}
