using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// Turns completed presses of a WidgetInputStateController (the mouse button pressed on the widget
/// and released over it, or the hotkey) into clicks. A second click within DoubleClickMaxInterval
/// seconds of the first is also a double click. When Holdable, holding the press clicks again after
/// HoldInitialRepeatInterval and then every HoldRepeatInterval.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetClickController : WidgetComponent, ITrigger {

    public event EventHandler<EventArgs>? Clicked;
    public event EventHandler<EventArgs>? DoubleClicked;

    /// <summary>
    /// ITrigger listeners (a WidgetTriggeredAudio) receive the clicks, as they do a Button's.
    /// </summary>
    event EventHandler<EventArgs> ITrigger.Triggered { add { Clicked += value; } remove { Clicked -= value; } }

    private readonly WidgetInputStateController _inputStateController;
    private double _lastClickTime = double.NegativeInfinity;
    private double _nextRepeatTime;
    private bool _holding;

    /// <summary>
    /// Gets or sets a flag set by every click, for callers that poll instead of handling Clicked.
    /// </summary>
    public bool WasClicked { get; set; }

    /// <summary>
    /// Gets whether the last click was a double click.
    /// </summary>
    public bool WasDoubleClicked { get; private set; }

    [Serialize(Optional = true)]
    public bool Holdable { get; set; }

    [Serialize(Optional = true)]
    public float HoldInitialRepeatInterval { get; set; }

    [Serialize(Optional = true)]
    public float HoldRepeatInterval { get; set; }

    [Serialize(Optional = true)]
    public float DoubleClickMaxInterval { get; set; }

    /// <summary>
    /// Gets or sets whether a mouse press clicks when it completes or at once.
    /// </summary>
    [Serialize(Optional = true)]
    public ClickMode ClickMode { get; set; }

    /// <summary>
    /// Gets or sets when the hotkey clicks; the hotkey completes its press at once, so both modes
    /// click when it is pressed.
    /// </summary>
    [Serialize(Optional = true)]
    public ClickMode HotkeyMode { get; set; }

    public WidgetClickController(WidgetInputStateController inputStateController) {
        _inputStateController = inputStateController ?? throw new ArgumentNullException(nameof(inputStateController));
        _inputStateController.PressCompleted += OnPressCompleted;
        _inputStateController.HotkeyTriggered += OnHotkeyTriggered;
        _inputStateController.StateChanged += OnInputStateChanged;
    }

    public void CopySettingsFrom(WidgetClickController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        Holdable = other.Holdable;
        HoldInitialRepeatInterval = other.HoldInitialRepeatInterval;
        HoldRepeatInterval = other.HoldRepeatInterval;
        DoubleClickMaxInterval = other.DoubleClickMaxInterval;
        ClickMode = other.ClickMode;
        HotkeyMode = other.HotkeyMode;
    }

    /// <summary>
    /// Clicks as though the widget had been clicked.
    /// </summary>
    public void InvokeClicked() => Click();

    /// <summary>
    /// Clicks as though the widget had been pressed and released.
    /// </summary>
    public void Click() {
        if (!IsActive) {
            return;
        }

        double now = Now();
        WasDoubleClicked = now - _lastClickTime <= DoubleClickMaxInterval;
        _lastClickTime = WasDoubleClicked ? double.NegativeInfinity : now;
        WasClicked = true;

        Clicked?.Invoke(Widget, EventArgs.Empty);
        if (WasDoubleClicked) {
            DoubleClicked?.Invoke(Widget, EventArgs.Empty);
        }
    }

    private void OnHotkeyTriggered(object? sender, EventArgs e) {
        StopHolding();
        Click();
    }

    private void OnPressCompleted(object? sender, EventArgs e) {
        if (ClickMode == ClickMode.OnPress) {
            StopHolding();
            return;
        }
        // A held press that already repeated does not click once more on release.
        bool repeated = _holding && _repeatCount > 0;
        StopHolding();
        if (!repeated) {
            Click();
        }
    }

    private int _repeatCount;

    private void OnInputStateChanged(object? sender, EventArgs e) {
        if (ClickMode == ClickMode.OnPress && _inputStateController.State == InputState.Pressed && !_holding) {
            Click();
        }
        if (Holdable && _inputStateController.State == InputState.Pressed && !_holding && Widget is not null) {
            _holding = true;
            _repeatCount = 0;
            _nextRepeatTime = Now() + HoldInitialRepeatInterval;
            Widget.BeforeFrameInput += OnBeforeFrameInput;
        }
        else if (_inputStateController.State != InputState.Pressed && _inputStateController.State != InputState.Highlighted) {
            StopHolding();
        }
    }

    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        if (_inputStateController.State != InputState.Pressed) {
            return;
        }
        double now = Now();
        if (now >= _nextRepeatTime) {
            _repeatCount++;
            _nextRepeatTime = now + HoldRepeatInterval;
            Click();
        }
    }

    private void StopHolding() {
        if (_holding) {
            _holding = false;
            if (Widget is not null) {
                Widget.BeforeFrameInput -= OnBeforeFrameInput;
            }
        }
    }

    protected override void OnComponentDetached(Widget widget) {
        if (_holding) {
            _holding = false;
            widget.BeforeFrameInput -= OnBeforeFrameInput;
        }
    }

    private static double Now() {
        return App.Clock is not null ? App.Clock.Time.Seconds : Environment.TickCount64 / 1000.0;
    }
}
