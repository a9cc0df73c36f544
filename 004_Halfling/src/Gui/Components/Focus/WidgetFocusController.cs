using Halfling.Serialization;
using System;
using System.Linq;

namespace Halfling.Gui.Components.Focus;

/// <summary>
/// Gives its widget focus through a FocusedWidgetManager: pressing the interaction button on the
/// widget requests focus, and, with EnableClickOutsideToDefocus, pressing it anywhere else gives
/// the focus up. One widget at a time holds the focus of a manager.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
public class WidgetFocusController : WidgetComponent, IFocusStateProvider {

    /// <summary>
    /// The manager of keyboard focus, shared by the controllers made without one.
    /// </summary>
    public static FocusedWidgetManager KeyboardFocusManager { get; } = new FocusedWidgetManager();

    public event EventHandler<EventArgs>? Focused;
    public event EventHandler<EventArgs>? Defocused;

    private bool _isFocused;
    private bool _listeningToFrames;

    /// <summary>
    /// Gets the manager whose focus this controller takes.
    /// </summary>
    public FocusedWidgetManager Manager { get; }

    /// <summary>
    /// Gets whether the widget holds the manager's focus.
    /// </summary>
    public bool IsFocused => _isFocused;

    /// <summary>
    /// Gets or sets whether pressing the widget requests focus.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableClickInsideToFocus { get; set; } = true;

    /// <summary>
    /// Gets or sets whether pressing the widget while it holds focus gives the focus up.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableClickInsideToDefocus { get; set; }

    /// <summary>
    /// Gets or sets a trigger (a button's click, a hotkey) that toggles the focus: it requests focus
    /// when the widget does not hold it and gives it up when it does. Null for none.
    /// </summary>
    public ITrigger? ToggleTrigger {
        get => p_toggleTrigger;
        set {
            if (value == p_toggleTrigger) {
                return;
            }
            if (p_toggleTrigger is not null) {
                p_toggleTrigger.Triggered -= OnToggleTriggered;
            }
            p_toggleTrigger = value;
            if (p_toggleTrigger is not null) {
                p_toggleTrigger.Triggered += OnToggleTriggered;
            }
        }
    }

    private ITrigger? p_toggleTrigger;

    /// <summary>
    /// Gets the button whose presses focus and defocus the widget.
    /// </summary>
    protected virtual Halfling.Input.IInputButton PressButton => Widget.GlobalDefaultInteractionButton;

    /// <summary>
    /// Gets or sets whether pressing the interaction button away from the widget gives the focus
    /// up.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableClickOutsideToDefocus { get; set; } = true;

    /// <summary>
    /// Gets or sets whether a press on a widget chained to this one (a child, a sub-menu) counts as
    /// a press on this widget.
    /// </summary>
    [Serialize(Optional = true)]
    public bool EnableChainedWidgetChecking { get; set; }

    public WidgetFocusController(FocusedWidgetManager manager) {
        Manager = manager ?? throw new ArgumentNullException(nameof(manager));
        Manager.FocusedWidgetChanged += OnFocusedWidgetChanged;
    }

    public WidgetFocusController() : this(KeyboardFocusManager) {
    }

    public void CopySettingsFrom(WidgetFocusController other) {
        if (other is null) throw new ArgumentNullException(nameof(other));

        base.CopySettingsFrom(other);

        EnableClickInsideToFocus = other.EnableClickInsideToFocus;
        EnableClickInsideToDefocus = other.EnableClickInsideToDefocus;
        EnableClickOutsideToDefocus = other.EnableClickOutsideToDefocus;
        EnableChainedWidgetChecking = other.EnableChainedWidgetChecking;
    }

    /// <summary>
    /// Gives the widget the manager's focus. Returns false when the controller is not attached.
    /// </summary>
    public bool RequestFocus() {
        if (Widget is null) {
            return false;
        }
        return Manager.RequestFocus(Widget);
    }

    /// <summary>
    /// Gives the focus up if the widget holds it.
    /// </summary>
    public void RelinquishFocus() {
        if (_isFocused) {
            Manager.RelinquishFocus();
        }
    }

    protected internal override bool OnMouseEntered() {
        return CheckPress();
    }

    protected internal override bool OnMouseStayed() {
        return CheckPress();
    }

    private bool CheckPress() {
        if (IsActive && Widget!.IsInputActive && PressButton.WasPressed) {
            if (_isFocused) {
                if (EnableClickInsideToDefocus) {
                    RelinquishFocus();
                }
            }
            else if (EnableClickInsideToFocus) {
                RequestFocus();
            }
        }
        return false;
    }

    protected override void OnComponentDeactivated() {
        RelinquishFocus();
    }

    private void OnToggleTriggered(object? sender, EventArgs e) {
        if (!IsActive) {
            return;
        }
        if (_isFocused) {
            RelinquishFocus();
        }
        else {
            RequestFocus();
        }
    }

    protected override void OnComponentDetached(Widget widget) {
        if (_listeningToFrames) {
            _listeningToFrames = false;
            widget.AfterFrameInput -= OnAfterFrameInput;
        }
        if (Manager.FocusedWidget == widget) {
            Manager.RelinquishFocus();
        }
    }

    private void OnFocusedWidgetChanged(object? sender, Halfling.Events.ValueChangedEventArgs<Widget?> e) {
        bool focused = Widget is not null && Manager.FocusedWidget == Widget;
        if (focused == _isFocused) {
            return;
        }

        _isFocused = focused;
        if (focused) {
            if (!_listeningToFrames && Widget is not null) {
                _listeningToFrames = true;
                Widget.AfterFrameInput += OnAfterFrameInput;
            }
            Focused?.Invoke(this, EventArgs.Empty);
        }
        else {
            if (_listeningToFrames && Widget is not null) {
                _listeningToFrames = false;
                Widget.AfterFrameInput -= OnAfterFrameInput;
            }
            Defocused?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// After the mouse pass, a press the widget (or a chained widget) did not get defocuses it.
    /// </summary>
    private void OnAfterFrameInput(object? sender, EventArgs e) {
        if (!EnableClickOutsideToDefocus || Widget is null || !PressButton.WasPressed) {
            return;
        }

        bool over = Widget.IsMouseOver
            || (EnableChainedWidgetChecking && Widget.GetChainedWidgets(true).Any(w => w.IsMouseOver));
        if (!over) {
            RelinquishFocus();
        }
    }
}
