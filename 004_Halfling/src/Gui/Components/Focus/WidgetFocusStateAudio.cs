using Halfling.Audio;
using Halfling.Gui.Components.Audio;
using System;

namespace Halfling.Gui.Components.Focus;

/// <summary>
/// Plays a sound when a focus controller gains focus, and another when it loses it.
/// </summary>
public class WidgetFocusStateAudio : WidgetAudio {

    private readonly IFocusStateProvider _focusStateProvider;

    /// <summary>
    /// Gets or sets the sound played when focus is gained; null for none.
    /// </summary>
    public Sound? FocusedSound { get; set; }

    /// <summary>
    /// Gets or sets the sound played when focus is lost; null for none.
    /// </summary>
    public Sound? DefocusedSound { get; set; }

    public WidgetFocusStateAudio(IFocusStateProvider focusStateProvider) {
        _focusStateProvider = focusStateProvider ?? throw new ArgumentNullException(nameof(focusStateProvider));
        _focusStateProvider.Focused += (_, _) => PlaySound(FocusedSound);
        _focusStateProvider.Defocused += (_, _) => PlaySound(DefocusedSound);
    }

    /// <summary>
    /// Takes the sounds of another; returns this one.
    /// </summary>
    public WidgetFocusStateAudio CopySettingsFrom(WidgetFocusStateAudio other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        CopyAudioSettingsFrom(other);
        FocusedSound = other.FocusedSound;
        DefocusedSound = other.DefocusedSound;
        return this;
    }
}
