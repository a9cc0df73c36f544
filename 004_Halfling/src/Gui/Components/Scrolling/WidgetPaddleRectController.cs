/*
 * Sizes and positions a scroll bar's paddle widget inside the bar's track, which is the bar's
 * children client rect. Changes to the bar's value, range or track size, and to any setting, queue
 * one deferred Refresh. Refresh turns the value into a 0..1 fraction, flips it for RightToLeft or
 * BottomToTop, and sets the paddle's track-local rect. GetValueAt uses the same paddle length to
 * map a point back to a value.
 */
using Halfling.Geometry;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Scrolling;

/// <summary>
/// Places a scroll bar's paddle along the bar's track: its position follows the bar's value
/// between MinValue and MaxValue in PaddleDirection, its length follows PaddleSizeMode (never
/// below MinPaddlePixelSize), and across the track it fills the track.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetPaddleRectController : WidgetComponent {

    private readonly ScrollBar _bar;
    private PaddleSizeMode p_paddleSizeMode;
    private float p_paddlePixelSize = 20f;
    private float p_paddleValueSize = 10f;
    private float p_minPaddlePixelSize = 8f;
    private PaddleDirection p_paddleDirection;
    private bool _needsRefresh;

    [Serialize(Optional = true)]
    public PaddleSizeMode PaddleSizeMode {
        get => p_paddleSizeMode;
        set { p_paddleSizeMode = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public float PaddlePixelSize {
        get => p_paddlePixelSize;
        set { p_paddlePixelSize = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public float PaddleValueSize {
        get => p_paddleValueSize;
        set { p_paddleValueSize = Math.Max(0, value); SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public float MinPaddlePixelSize {
        get => p_minPaddlePixelSize;
        set { p_minPaddlePixelSize = value; SetNeedsRefresh(); }
    }

    [Serialize(Optional = true)]
    public PaddleDirection PaddleDirection {
        get => p_paddleDirection;
        set { p_paddleDirection = value; SetNeedsRefresh(); }
    }

    private bool IsHorizontal => p_paddleDirection is PaddleDirection.LeftToRight or PaddleDirection.RightToLeft;

    private bool IsReversed => p_paddleDirection is PaddleDirection.RightToLeft or PaddleDirection.BottomToTop;

    public WidgetPaddleRectController(ScrollBar bar) {
        _bar = bar ?? throw new ArgumentNullException(nameof(bar));
        _bar.ValueChanged += (_, _) => SetNeedsRefresh();
        _bar.RangeChanged += (_, _) => SetNeedsRefresh();
        _bar.Children.ClientScreenRectSizeChanged += (_, _) => SetNeedsRefresh();
    }

    public void CopySettingsFrom(WidgetPaddleRectController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        PaddleSizeMode = other.PaddleSizeMode;
        PaddlePixelSize = other.PaddlePixelSize;
        PaddleValueSize = other.PaddleValueSize;
        MinPaddlePixelSize = other.MinPaddlePixelSize;
        PaddleDirection = other.PaddleDirection;
    }

    /// <summary>
    /// Gets the paddle's length on a track of the given length.
    /// </summary>
    public float GetPaddleLength(float trackLength) {
        float range = _bar.MaxValue - _bar.MinValue;
        // In Value mode the paddle takes PaddleValueSize's share of the range plus that size.
        // Range 90, value size 10 and track 200 give 200 * 10 / 100 = 20, and a non-positive sum
        // gives the whole track.
        float length = p_paddleSizeMode switch {
            PaddleSizeMode.Pixels => p_paddlePixelSize,
            PaddleSizeMode.Value => range + p_paddleValueSize <= 0 ? trackLength : trackLength * p_paddleValueSize / (range + p_paddleValueSize),
            _ => throw new NotSupportedException($"Unknown PaddleSizeMode '{p_paddleSizeMode}'."),
        };
        // The floor is MinPaddlePixelSize unless the track is shorter, and the ceiling is the
        // track, or 0 if it is negative. With a minimum of 8 on a 5-pixel track, the paddle is 5
        // long.
        return Math.Clamp(length, Math.Min(p_minPaddlePixelSize, trackLength), Math.Max(0, trackLength));
    }

    /// <summary>
    /// Gets the value whose paddle would be centered on the UI point.
    /// </summary>
    public float GetValueAt(Vector2 uiPoint) {
        Rect track = _bar.Children.ClientScreenRect;
        (float start, float length, float point) = IsHorizontal ? (track.Left, track.Width, uiPoint.X) : (track.Top, track.Height, uiPoint.Y);
        float paddle = GetPaddleLength(length);
        float range = _bar.MaxValue - _bar.MinValue;
        // When the paddle fills the track or the range is empty there is no travel to divide by,
        // so MinValue is returned.
        if (length - paddle <= 0 || range <= 0) {
            return _bar.MinValue;
        }
        // Measures from the paddle's center. Start 0, length 200, paddle 20 and point 110 give t =
        // 100 / 180 ≈ 0.556, which is value 50 in a 0..90 range. t is unclamped, so points past
        // the ends give values outside the range.
        float t = (point - start - paddle / 2) / (length - paddle);
        if (IsReversed) {
            t = 1 - t;
        }
        return _bar.MinValue + t * range;
    }

    protected override void OnComponentActivated() {
        SetNeedsRefresh();
    }

    private void SetNeedsRefresh() {
        // The flag folds any number of changes before the next input or draw pass into one queued
        // Refresh.
        if (!_needsRefresh) {
            _needsRefresh = true;
            AddOneTimePreGuiInputOrDrawCallback(Refresh, true, 150);
        }
    }

    private void Refresh() {
        // Cleared first, so a change made during the refresh, or while there is no widget, queues
        // a new pass.
        _needsRefresh = false;
        Widget? paddle = Widget;
        if (paddle is null) {
            return;
        }

        Rect track = _bar.Children.ClientScreenRect;
        float range = _bar.MaxValue - _bar.MinValue;
        // Value 30 in 0..90 gives t = 1/3, so on a 200-wide horizontal track with a 20-pixel
        // paddle the x is 180 / 3 = 60. An empty range puts the paddle at the start, or at the end
        // when reversed.
        float t = range > 0 ? Math.Clamp((_bar.Value - _bar.MinValue) / range, 0, 1) : 0;
        if (IsReversed) {
            t = 1 - t;
        }

        // The paddle is a child of the track, so its rect is track-local.
        if (IsHorizontal) {
            float length = GetPaddleLength(track.Width);
            paddle.Rect = new Rect((track.Width - length) * t, 0, length, track.Height);
        }
        else {
            float length = GetPaddleLength(track.Height);
            paddle.Rect = new Rect(0, (track.Height - length) * t, track.Width, length);
        }
    }
}
