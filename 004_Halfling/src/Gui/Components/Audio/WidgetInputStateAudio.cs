using Halfling.Audio;
using Halfling.Gui.Components.Input;
using System;

namespace Halfling.Gui.Components.Audio;

/// <summary>
/// Plays a sound when the input state controller enters the highlighted or the pressed state.
/// </summary>
public class WidgetInputStateAudio : WidgetAudio {

    private readonly WidgetInputStateController _controller;
    private InputState _prevState;

    public Sound? HighlightedSound { get; set; }

    public Sound? PressedSound { get; set; }

    public WidgetInputStateAudio(WidgetInputStateController controller) {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _prevState = controller.State;
        _controller.StateChanged += OnStateChanged;
    }

    public void CopySettingsFrom(WidgetInputStateAudio other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        CopyAudioSettingsFrom(other);
        HighlightedSound = other.HighlightedSound;
        PressedSound = other.PressedSound;
    }

    private void OnStateChanged(object? sender, EventArgs e) {
        InputState state = _controller.State;
        // Coming back from pressed to highlighted is the end of a press, not a new hover.
        if (state == InputState.Highlighted && _prevState == InputState.Normal) {
            PlaySound(HighlightedSound);
        }
        else if (state == InputState.Pressed || state == InputState.HotkeyPressed) {
            PlaySound(PressedSound);
        }
        _prevState = state;
    }
}
