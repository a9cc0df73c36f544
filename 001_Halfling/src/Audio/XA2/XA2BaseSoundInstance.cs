namespace Halfling.Audio.XA2;

internal abstract class XA2BaseSoundInstance : BaseSoundInstance {

	protected XA2BaseSoundInstance() : base() { }

	// Updates the sound playback state progressively.
	// dt parameter: The wall clock time that has elapsed since the last time UpdateState was called.
	internal abstract void UpdateState(Timing.Time dt);

	/// <summary>
	/// Applies speed changes to the voice, if the instance has one.
	/// </summary>
	internal abstract void UpdateVoiceSpeed(bool updatePlaying);

	/// <summary>
	/// Called from the updater thread about every 10 ms; by default it does nothing.
	/// </summary>
	internal virtual void UpdateBuffers() { }
}
