using Halfling.Audio;

namespace Halfling.Gui.Components.Audio;

/// <summary>
/// Base of the components that play widget sounds, in AudioGroup (or the global GUI audio group).
/// </summary>
public abstract class WidgetAudio : WidgetComponent {

    /// <summary>
    /// Gets or sets the group the sounds play in; null uses GuiRoot.GlobalDefaultAudioGroup.
    /// </summary>
    public AudioGroup? AudioGroup { get; set; }

    protected void CopyAudioSettingsFrom(WidgetAudio other) {
        base.CopySettingsFrom(other);
        AudioGroup = other.AudioGroup;
    }

    /// <summary>
    /// Plays the sound while the component is active and an audio manager is running.
    /// </summary>
    protected void PlaySound(Sound? sound) {
        if (sound is not null && IsActive && App.Audio is not null) {
            App.Audio.Play(sound, AudioGroup ?? GuiRoot.GlobalDefaultAudioGroup);
        }
    }

    /// <summary>
    /// Plays one of the effect's sounds, as <see cref="PlaySound(Sound?)"/> does.
    /// </summary>
    protected void PlaySound(ISoundEffect? soundEffect) {
        if (soundEffect is not null && IsActive && App.Audio is not null) {
            App.Audio.Play(soundEffect, AudioGroup ?? GuiRoot.GlobalDefaultAudioGroup);
        }
    }
}
