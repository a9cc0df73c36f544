using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A bar that picks a value between MinValue and MaxValue. Its two end buttons step the value by
/// Interval; pressing the track between them moves the paddle's middle to the mouse, and holding
/// the button drags it. The paddle covers the share PageSize has of the whole range.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class ScrollBar : LayoutBox {

    /// <summary>
    /// Which way the bar runs.
    /// </summary>
    public enum Direction {
        Horizontal,
        Vertical,
    }

    private static ScrollBar? p_defaultHorizontal;
    private static ScrollBar? p_defaultVertical;

    public static ScrollBar DefaultHorizontal {
        get => p_defaultHorizontal ??= CreateDefault(Direction.Horizontal);
        set => p_defaultHorizontal = value;
    }

    public static ScrollBar DefaultVertical {
        get => p_defaultVertical ??= CreateDefault(Direction.Vertical);
        set => p_defaultVertical = value;
    }

    /// <summary>
    /// Occurs when Value changes.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<float>>? ValueChanged;

    private readonly SimpleRectProvider _paddleRect;
    private float p_value;
    private float p_minValue;
    private float p_maxValue = 100f;
    private float p_pageSize = 10f;
    private bool _dragging;

    /// <summary>
    /// Gets or sets which way the bar runs; it docks its buttons to match.
    /// </summary>
    [Serialize(Optional = true)]
    public Direction BarDirection {
        get => p_barDirection;
        set {
            p_barDirection = value;
            DecrementButton.DockMode = value == Direction.Horizontal ? DockMode.Left : DockMode.Top;
            IncrementButton.DockMode = value == Direction.Horizontal ? DockMode.Right : DockMode.Bottom;
            RefreshPaddle();
        }
    }
    private Direction p_barDirection;

    public ImageButton DecrementButton { get; }

    public ImageButton IncrementButton { get; }

    /// <summary>
    /// Gets the paddle drawn over the track.
    /// </summary>
    public WidgetNineSlice Paddle { get; }

    [Serialize(Optional = true)]
    public float MinValue {
        get => p_minValue;
        set { p_minValue = value; Value = p_value; RefreshPaddle(); }
    }

    [Serialize(Optional = true)]
    public float MaxValue {
        get => p_maxValue;
        set { p_maxValue = value; Value = p_value; RefreshPaddle(); }
    }

    /// <summary>
    /// Gets or sets the span of the range that is in view, which sizes the paddle.
    /// </summary>
    [Serialize(Optional = true)]
    public float PageSize {
        get => p_pageSize;
        set { p_pageSize = Math.Max(0, value); RefreshPaddle(); }
    }

    /// <summary>
    /// Gets or sets how far the end buttons move the value.
    /// </summary>
    [Serialize(Optional = true)]
    public float Interval { get; set; } = 10f;

    /// <summary>
    /// Gets or sets whether Value is kept between MinValue and MaxValue.
    /// </summary>
    [Serialize(Optional = true)]
    public bool ClampValue { get; set; } = true;

    [Serialize(Optional = true)]
    public float Value {
        get => p_value;
        set {
            if (ClampValue) {
                value = Math.Clamp(value, p_minValue, Math.Max(p_minValue, p_maxValue));
            }
            if (value != p_value) {
                float old = p_value;
                p_value = value;
                RefreshPaddle();
                ValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, value));
            }
        }
    }

    public ScrollBar(ScrollBar? copySettingsFrom) : base(null) {
        DecrementButton = new ImageButton((ISprite?)null, null);
        DecrementButton.Clicked += (_, _) => Value -= Interval;
        DockedChildren.Add(DecrementButton);

        IncrementButton = new ImageButton((ISprite?)null, null);
        IncrementButton.Clicked += (_, _) => Value += Interval;
        DockedChildren.Add(IncrementButton);

        _paddleRect = new SimpleRectProvider(Rect.Zero, this);
        Paddle = new WidgetNineSlice(_paddleRect);
        Components.Add(Paddle);

        DockedChildren.RemainderScreenRectChanged += (_, _) => RefreshPaddle();
        RegisterMouseButtonPressed(GlobalDefaultInteractionButton, OnPressed);
        BarDirection = Direction.Horizontal;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ScrollBar(Direction direction) : this(direction == Direction.Horizontal ? DefaultHorizontal : DefaultVertical) {
    }

    public void CopySettingsFrom(ScrollBar other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        DoCopySettingsFrom<LayoutBox<Widget, Widget>>(base.CopySettingsFrom, other, () => {
            DecrementButton.CopySettingsFrom(other.DecrementButton);
            IncrementButton.CopySettingsFrom(other.IncrementButton);
            Paddle.CopySettingsFrom(other.Paddle);
            BarDirection = other.BarDirection;
            ClampValue = other.ClampValue;
            Interval = other.Interval;
            MinValue = other.MinValue;
            MaxValue = other.MaxValue;
            PageSize = other.PageSize;
        });
    }

    /// <summary>
    /// The value whose paddle is centered on the given point of the track.
    /// </summary>
    private float ValueAt(Vector2 uiPoint) {
        Rect track = DockedChildren.RemainderScreenRect;
        (float start, float length, float point) = p_barDirection == Direction.Horizontal
            ? (track.Left, track.Width, uiPoint.X)
            : (track.Top, track.Height, uiPoint.Y);

        float range = p_maxValue - p_minValue;
        float paddleLength = GetPaddleLength(length);
        if (length - paddleLength <= 0 || range <= 0) {
            return p_minValue;
        }
        return p_minValue + (point - start - paddleLength / 2) / (length - paddleLength) * range;
    }

    private float GetPaddleLength(float trackLength) {
        float range = p_maxValue - p_minValue;
        return range + p_pageSize <= 0 ? trackLength : trackLength * p_pageSize / (range + p_pageSize);
    }

    private void RefreshPaddle() {
        if (_paddleRect is null) {
            return;
        }
        Rect track = DockedChildren.RemainderScreenRect;
        float range = p_maxValue - p_minValue;
        float t = range > 0 ? Math.Clamp((p_value - p_minValue) / range, 0, 1) : 0;

        if (p_barDirection == Direction.Horizontal) {
            float length = GetPaddleLength(track.Width);
            _paddleRect.ScreenRect = new Rect(track.Left + (track.Width - length) * t, track.Top, length, track.Height);
        }
        else {
            float length = GetPaddleLength(track.Height);
            _paddleRect.ScreenRect = new Rect(track.Left, track.Top + (track.Height - length) * t, track.Width, length);
        }
    }

    private void OnPressed(object? sender, InputButtonEventArgs e) {
        if (Root is null || !IsInputActive || !DockedChildren.RemainderScreenRect.Contains(Root.UIMouseLocation)) {
            return;
        }
        Value = ValueAt(Root.UIMouseLocation);
        if (!_dragging) {
            _dragging = true;
            BeforeFrameInput += OnBeforeFrameInputWhileDragging;
        }
    }

    private void OnBeforeFrameInputWhileDragging(object? sender, EventArgs e) {
        if (Root is null || !GlobalDefaultInteractionButton.IsDown || !IsInputActive) {
            _dragging = false;
            BeforeFrameInput -= OnBeforeFrameInputWhileDragging;
            return;
        }
        Value = ValueAt(Root.UIMouseLocation);
    }

    private static ScrollBar CreateDefault(Direction direction) {
        var bar = new ScrollBar((ScrollBar?)null);
        bar.CopySettingsFrom(LayoutBox.Default);
        bar.BarDirection = direction;
        if (direction == Direction.Horizontal) {
            bar.Height = 16;
        }
        else {
            bar.Width = 16;
        }
        foreach (ImageButton button in new[] { bar.DecrementButton, bar.IncrementButton }) {
            button.CopySettingsFrom(ImageButton.Default);
            button.Width = 16;
            button.Height = 16;
        }
        bar.Paddle.CopyBordersFrom(new Sprite(null, new Color(0.8f, 0.8f, 0.8f, 0.8f), default, default));
        bar.Paddle.CenterSprite.CopyFrom(new Sprite(null, new Color(0.6f, 0.6f, 0.6f, 0.8f), default, default));
        bar.Paddle.Borders = new Borders(1f);
        return bar;
    }
}
