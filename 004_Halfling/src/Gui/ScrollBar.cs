using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Serialization;
using System;

namespace Halfling.Gui;

/// <summary>
/// A bar that picks a value between MinValue and MaxValue. Its two end buttons step the value by
/// Interval, and the mouse wheel over it by IncrementAmount. Pressing the track between the
/// buttons moves the paddle's middle to the mouse, and holding the button drags it.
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

    /// <summary>
    /// Occurs when MinValue or MaxValue changes.
    /// </summary>
    public event EventHandler<EventArgs>? RangeChanged;

    private float p_value;
    private float p_minValue;
    private float p_maxValue = 100f;
    private Direction p_barDirection;
    private bool _dragging;

    /// <summary>
    /// Gets or sets which way the bar runs; its buttons dock and its paddle moves to match.
    /// </summary>
    [Serialize(Optional = true)]
    public Direction BarDirection {
        get => p_barDirection;
        set {
            p_barDirection = value;
            DecrementButton.DockMode = value == Direction.Horizontal ? DockMode.Left : DockMode.Top;
            IncrementButton.DockMode = value == Direction.Horizontal ? DockMode.Right : DockMode.Bottom;
            Paddle.RectController.PaddleDirection = value == Direction.Horizontal ? PaddleDirection.LeftToRight : PaddleDirection.TopToBottom;
        }
    }

    public ImageButton DecrementButton { get; }

    public ImageButton IncrementButton { get; }

    /// <summary>
    /// Gets the paddle, placed along the track between the buttons.
    /// </summary>
    public ScrollBarPaddle Paddle { get; }

    [Serialize(Optional = true)]
    public float MinValue {
        get => p_minValue;
        set {
            if (value != p_minValue) {
                p_minValue = value;
                RangeChanged?.Invoke(this, EventArgs.Empty);
                Value = p_value;
            }
        }
    }

    [Serialize(Optional = true)]
    public float MaxValue {
        get => p_maxValue;
        set {
            if (value != p_maxValue) {
                p_maxValue = value;
                RangeChanged?.Invoke(this, EventArgs.Empty);
                Value = p_value;
            }
        }
    }

    /// <summary>
    /// Gets or sets the span of the range that is in view; the paddle covers it.
    /// </summary>
    [Serialize(Optional = true)]
    public float PageSize {
        get => Paddle.RectController.PaddleValueSize;
        set => Paddle.RectController.PaddleValueSize = value;
    }

    /// <summary>
    /// Gets or sets how far the end buttons move the value.
    /// </summary>
    [Serialize(Optional = true)]
    public float Interval { get; set; } = 10f;

    /// <summary>
    /// Gets or sets how far one mouse wheel step moves the value.
    /// </summary>
    [Serialize(Optional = true)]
    public float IncrementAmount { get; set; } = 10f;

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
                ValueChanged?.Invoke(this, new ValueChangedEventArgs<float>(old, value));
            }
        }
    }

    public ScrollBar(ScrollBar? copySettingsFrom) : base(null) {
        DecrementButton = new ImageButton(null, null);
        DecrementButton.Clicked += (_, _) => Value -= Interval;
        DockedChildren.Add(DecrementButton);

        IncrementButton = new ImageButton(null, null);
        IncrementButton.Clicked += (_, _) => Value += Interval;
        DockedChildren.Add(IncrementButton);

        Paddle = new ScrollBarPaddle(this);
        Children.Add(Paddle);
        Paddle.InputStateController.StateChanged += OnPaddleStateChanged;

        RegisterMouseButtonPressed(GlobalDefaultInteractionButton, OnPressed);
        MouseStayed += OnMouseStayed;
        BarDirection = Direction.Horizontal;

        if (copySettingsFrom is not null) {
            CopySettingsFrom(copySettingsFrom);
        }
    }

    public ScrollBar(Direction direction) : this(direction == Direction.Horizontal ? DefaultHorizontal : DefaultVertical) {
    }

    /// <summary>
    /// A horizontal bar with the settings of DefaultHorizontal.
    /// </summary>
    public ScrollBar() : this(DefaultHorizontal) {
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
            IncrementAmount = other.IncrementAmount;
            MinValue = other.MinValue;
            MaxValue = other.MaxValue;
        });
    }

    /// <summary>
    /// A press on the track (not on the paddle or a button) moves the paddle to the mouse and
    /// starts a drag.
    /// </summary>
    private void OnPressed(object? sender, InputButtonEventArgs e) {
        if (Root is null || !IsInputActive || Paddle.IsMouseOver || !Children.ClientScreenRect.Contains(Root.UIMouseLocation)) {
            return;
        }
        Value = Paddle.RectController.GetValueAt(Root.UIMouseLocation);
        StartDragging();
    }

    /// <summary>
    /// Pressing the paddle itself starts a drag.
    /// </summary>
    private void OnPaddleStateChanged(object? sender, EventArgs e) {
        if (Paddle.InputStateController.State == InputState.Pressed) {
            StartDragging();
        }
    }

    private void StartDragging() {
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
        Value = Paddle.RectController.GetValueAt(Root.UIMouseLocation);
    }

    /// <summary>
    /// Wheeling up (positive) moves toward MinValue.
    /// </summary>
    private void OnMouseStayed(object? sender, EventArgs e) {
        if (App.Mouse is not null && IsInputActive) {
            float wheel = App.Mouse.WheelVelocity;
            if (wheel != 0) {
                Value -= wheel * IncrementAmount;
            }
        }
    }

    private static ScrollBar CreateDefault(Direction direction) {
        var bar = new ScrollBar(null);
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
        bar.Paddle.CopySettingsFrom(Button.Default);
        return bar;
    }
}
