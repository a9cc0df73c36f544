/*
 * Listens to the trigger given at construction and, each time it fires, plays whatever Sound holds
 * then, subject to the base class's activity and audio checks.
 */
using Halfling.Audio;
using System;

namespace Halfling.Gui.Components.Audio;

/// <summary>
/// Plays Sound each time the trigger fires.
/// </summary>
public class WidgetTriggeredAudio : WidgetAudio {

    public Sound? Sound { get; set; }

    public WidgetTriggeredAudio(ITrigger trigger) {
        if (trigger is null) throw new ArgumentNullException(nameof(trigger));
        // Sound is read when the trigger fires, not captured here, so later assignments and
        // CopySettingsFrom take effect without subscribing again.
        trigger.Triggered += (_, _) => PlaySound(Sound);
    }

    public void CopySettingsFrom(WidgetTriggeredAudio other) {
        if (other is null) throw new ArgumentNullException(nameof(other));
        CopyAudioSettingsFrom(other);
        Sound = other.Sound;
    }
}
