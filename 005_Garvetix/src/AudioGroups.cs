using System;
using Halfling;
using Halfling.Audio;

namespace Garvetix;

/// <summary>
/// The game's audio groups. <see cref="Effects"/> and <see cref="Interface"/> sit under a master
/// group, and their volumes follow <see cref="Settings.MasterVolume"/>,
/// <see cref="Settings.EffectsVolume"/> and <see cref="Settings.InterfaceVolume"/>.
/// <see cref="Unscaled"/> sits beside the master group and keeps full volume, for sounds whose
/// volume is already worked out (such as the sample tone of a volume slider).
/// </summary>
internal static class AudioGroups
{
	private static AudioGroup? s_master;
	private static AudioGroup? s_effects;
	private static AudioGroup? s_interface;
	private static AudioGroup? s_unscaled;
	private static bool s_windowFocused = true;

	public static AudioGroup Effects => s_effects ?? throw NotCreated();

	public static AudioGroup Interface => s_interface ?? throw NotCreated();

	public static AudioGroup Unscaled => s_unscaled ?? throw NotCreated();

	/// <summary>
	/// Makes the groups under <see cref="App.Audio"/>'s default group and gives them the volumes of
	/// the settings. Called once the audio manager exists.
	/// </summary>
	public static void Create()
	{
		AudioGroup root = App.Audio.DefaultAudioGroup;
		s_master = App.Audio.CreateAudioGroup("Master", root);
		s_effects = App.Audio.CreateAudioGroup("Effects", s_master);
		s_interface = App.Audio.CreateAudioGroup("Interface", s_master);
		s_unscaled = App.Audio.CreateAudioGroup("Unscaled", root);
		UpdateVolumes();
	}

	/// <summary>
	/// Gives the groups the volumes now in <see cref="Settings"/>, the master volume 0 while the
	/// window is unfocused and <see cref="Settings.MuteWhenUnfocused"/> is on; does nothing before
	/// <see cref="Create"/>.
	/// </summary>
	public static void UpdateVolumes()
	{
		if (s_master == null)
			return;
		s_master.Volume = Settings.MuteWhenUnfocused && !App.Window.IsFocused ? 0f : Settings.MasterVolume;
		s_effects!.Volume = Settings.EffectsVolume;
		s_interface!.Volume = Settings.InterfaceVolume;
	}

	/// <summary>
	/// Gives the volumes anew when the window's focus has changed since the last frame. Called by
	/// the director at the start of each frame.
	/// </summary>
	public static void OnFrameStarting(object? sender, EventArgs e)
	{
		if (App.Window.IsFocused == s_windowFocused)
			return;
		s_windowFocused = App.Window.IsFocused;
		UpdateVolumes();
	}

	private static InvalidOperationException NotCreated() =>
		new InvalidOperationException("The audio groups are made by AudioGroups.Create once App.Audio exists.");
}
