using Halfling.Audio;
using System;

namespace Halfling.Gui.Components.Audio;

/// <summary>
/// Plays a sound when its widget becomes active and another when it stops being active.
/// </summary>
public class WidgetActiveStateAudio : WidgetAudio {

    public Sound? ActivatedSound { get; set; }

    public Sound? DeactivatedSound { get; set; }

    public void CopySettingsFrom(WidgetActiveStateAudio other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        CopyAudioSettingsFrom(other);
        ActivatedSound = other.ActivatedSound;
        DeactivatedSound = other.DeactivatedSound;
    }

    protected override void OnComponentActivated() {
        PlaySound(ActivatedSound);
    }

    protected override void OnComponentDeactivated() {
        // The component is no longer active here, so the sound is played directly.
        if (DeactivatedSound is not null && App.Audio is not null) {
            App.Audio.Play(DeactivatedSound, AudioGroup ?? GuiRoot.GlobalDefaultAudioGroup);
        }
    }
}
