using Halfling.Events;
using Halfling.Input;
using Halfling.Serialization;
using System;

namespace Halfling.Gui.Components.Input;

/// <summary>
/// Tracks a widget's input state (InputState) from the mouse and an optional hotkey: hovering
/// highlights, pressing the mouse button on the widget presses it, and releasing it over the widget
/// completes a press (PressCompleted). Pressing the hotkey completes a press at once
/// (HotkeyTriggered).
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetInputStateController : WidgetComponent, IInputStateProvider {

    /// <summary>
    /// Occurs when State changes.
    /// </summary>
    public event EventHandler<EventArgs>? StateChanged;

    /// <summary>
    /// Occurs when State changes, with the old and the new state.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<InputState>>? InputStateChanged;

    /// <summary>
    /// Occurs when the mouse button was pressed on the widget and then released over it.
    /// </summary>
    public event EventHandler<EventArgs>? PressCompleted;

    /// <summary>
    /// Occurs when the hotkey is pressed while the widget accepts input.
    /// </summary>
    public event EventHandler<EventArgs>? HotkeyTriggered;

    private IInputButton? p_mouseButton;
    private IInputButton? p_hotkey;
    private bool _mouseOver;
    private bool _pressed;
    private bool _hotkeyDown;
    private bool _listeningToFrames;
    private InputState _state = InputState.Inactive;

    /// <summary>
    /// Gets the current input state.
    /// </summary>
    public InputState State => _state;

    /// <summary>
    /// Same as <see cref="State"/>.
    /// </summary>
    public InputState InputState => _state;

    /// <summary>
    /// Gets or sets the mouse button that presses the widget; null means
    /// Widget.GlobalDefaultInteractionButton.
    /// </summary>
    public IInputButton MouseButton {
        get => p_mouseButton ?? Widget.GlobalDefaultInteractionButton;
        set => p_mouseButton = value;
    }

    /// <summary>
    /// Gets or sets a button that presses the widget from anywhere.
    /// </summary>
    [Serialize(Optional = true)]
    public IInputButton? Hotkey {
        get => p_hotkey;
        set {
            if (value != p_hotkey) {
                p_hotkey = value;
                _hotkeyDown = false;
                RefreshFrameListening();
                RefreshState();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the widget consumes the mouse while hovered, so widgets behind it do
    /// not see it.
    /// </summary>
    [Serialize(Optional = true)]
    public bool BlocksInput { get; set; } = true;

    /// <summary>
    /// Gets or sets a value used in place of the widget's IsInputActive, or null to follow it.
    /// </summary>
    public bool? OverrideInputActive { get; set; }

    public void CopySettingsFrom(WidgetInputStateController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        p_mouseButton = other.p_mouseButton;
        Hotkey = other.Hotkey;
        BlocksInput = other.BlocksInput;
        OverrideInputActive = other.OverrideInputActive;
    }

    private bool AcceptsInput => OverrideInputActive ?? (Widget?.IsInputActive ?? false);

    protected internal override bool OnMouseEntered() {
        _mouseOver = true;
        PollMouse();
        return BlocksInput;
    }

    protected internal override bool OnMouseStayed() {
        _mouseOver = true;
        PollMouse();
        return BlocksInput;
    }

    protected internal override void OnMouseLeft() {
        _mouseOver = false;
        RefreshState();
    }

    protected override void OnComponentAttached(Widget widget) {
        widget.InputActivated += OnWidgetInputChanged;
        widget.InputDeactivated += OnWidgetInputChanged;
        RefreshFrameListening();
        RefreshState();
    }

    protected override void OnComponentDetached(Widget widget) {
        widget.InputActivated -= OnWidgetInputChanged;
        widget.InputDeactivated -= OnWidgetInputChanged;
        if (_listeningToFrames) {
            _listeningToFrames = false;
            widget.BeforeFrameInput -= OnBeforeFrameInput;
        }
        _pressed = false;
        _mouseOver = false;
        RefreshState();
    }

    protected override void OnComponentActivated() {
        RefreshFrameListening();
        RefreshState();
    }

    protected override void OnComponentDeactivated() {
        _pressed = false;
        _hotkeyDown = false;
        _mouseOver = false;
        RefreshFrameListening();
        RefreshState();
    }

    private void OnWidgetInputChanged(object? sender, EventArgs e) {
        if (!AcceptsInput) {
            _pressed = false;
            _hotkeyDown = false;
        }
        RefreshState();
    }

    /// <summary>
    /// Handles the mouse button while the mouse is over the widget.
    /// </summary>
    private void PollMouse() {
        if (IsActive && AcceptsInput) {
            IInputButton button = MouseButton;
            if (button.WasPressed) {
                _pressed = true;
                RefreshFrameListening();
            }
            else if (_pressed && !button.IsDown) {
                _pressed = false;
                RefreshFrameListening();
                RefreshState();
                PressCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }
        }
        RefreshState();
    }

    /// <summary>
    /// Runs before each input frame while a press is held or a hotkey is set: a press released away
    /// from the widget is dropped, and the hotkey is polled.
    /// </summary>
    private void OnBeforeFrameInput(object? sender, EventArgs e) {
        if (_pressed && !_mouseOver && !MouseButton.IsDown) {
            _pressed = false;
            RefreshFrameListening();
        }

        if (p_hotkey is not null && IsActive) {
            if (p_hotkey.WasPressed && AcceptsInput) {
                _hotkeyDown = true;
                RefreshState();
                HotkeyTriggered?.Invoke(this, EventArgs.Empty);
            }
            else if (_hotkeyDown && !p_hotkey.IsDown) {
                _hotkeyDown = false;
            }
        }

        RefreshState();
    }

    private void RefreshFrameListening() {
        bool listen = Widget is not null && IsActive && (_pressed || p_hotkey is not null);
        if (listen != _listeningToFrames) {
            _listeningToFrames = listen;
            if (listen) {
                Widget!.BeforeFrameInput += OnBeforeFrameInput;
            }
            else if (Widget is not null) {
                Widget.BeforeFrameInput -= OnBeforeFrameInput;
            }
        }
    }

    private void RefreshState() {
        InputState state;
        bool accepts = AcceptsInput;

        if (!IsActive) {
            state = accepts ? InputState.Inactive : InputState.InactiveDisabled;
        }
        else if (!accepts) {
            state = InputState.Disabled;
        }
        else if (_hotkeyDown) {
            state = InputState.HotkeyPressed;
        }
        else if (_pressed && _mouseOver) {
            state = InputState.Pressed;
        }
        else if (_mouseOver) {
            state = InputState.Highlighted;
        }
        else {
            state = InputState.Normal;
        }

        if (state != _state) {
            InputState old = _state;
            _state = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
            InputStateChanged?.Invoke(this, new ValueChangedEventArgs<InputState>(old, state));
        }
    }
}
