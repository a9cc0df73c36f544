/*
 * Holds pending copies of three volume levels and the mute-when-unfocused flag. HasChanges
 * compares them with Settings, and ApplySettings writes them back. CreateSettingsGui adds three
 * 0–1 sliders and a checkbox. Each slider stores its value and plays a preview through
 * PlayVolumeTone. The preview is a single retained sound instance: further changes from the same
 * slider adjust it and make it loop, a different slider's sound replaces it, and an InputEnded
 * handler ends the loop once the click is released or the page stops being the active top state.
 */
using System;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Gui;

namespace Garvetix.Gui.SettingsConfig;

internal class AudioSettingsTab : SettingsTab
{
	private float _masterVolume = Settings.MasterVolume;

	private float _effectsVolume = Settings.EffectsVolume;

	private float _interfaceVolume = Settings.InterfaceVolume;

	private bool _muteWhenUnfocused = Settings.MuteWhenUnfocused;

	/// <summary>
	/// Current preview tone; retained while held here and released before it is replaced.
	/// </summary>
	private SoundInstance _volTone;

	public override bool HasChanges()
	{
		// Exact float comparison: any slider movement that doesn't land back on the stored value
		// counts as a change.
		if (_masterVolume.Equals(Settings.MasterVolume) && _effectsVolume.Equals(Settings.EffectsVolume) && _interfaceVolume.Equals(Settings.InterfaceVolume))
		{
			return _muteWhenUnfocused != Settings.MuteWhenUnfocused;
		}
		return true;
	}

	public override void ApplySettings()
	{
		Settings.MasterVolume = _masterVolume;
		Settings.EffectsVolume = _effectsVolume;
		Settings.InterfaceVolume = _interfaceVolume;
		Settings.MuteWhenUnfocused = _muteWhenUnfocused;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		ScrollBar masterVolume = new ScrollBar
		{
			ToolTips = 
			{
				TextProvider = Strings.KeyString("Settings/Audio/MasterVolTip")
			},
			MinValue = 0f,
			MaxValue = 1f,
			PageSize = 0.1f,
			IncrementAmount = 0.1f,
			Value = _masterVolume,
			Paddle = 
			{
				RectController = 
				{
					PaddleSizeMode = PaddleSizeMode.Pixels,
					PaddlePixelSize = 28f
				}
			}
		};
		page.AddChild(masterVolume.WrapInLabeledBox(Strings.KeyString("Settings/Audio/MasterVol"), 35f, 32f));
		masterVolume.ValueChanged += delegate
		{
			_masterVolume = masterVolume.Value;
			// Master previews at its own level; the other two previews are scaled by it.
			PlayVolumeTone(masterVolume.Value, GameApp.Rules.Menus.MasterVolumeAdjustSound, page);
		};
		ScrollBar effectsVolume = new ScrollBar
		{
			ToolTips = 
			{
				TextProvider = Strings.KeyString("Settings/Audio/EffectsVolTip")
			},
			MinValue = 0f,
			MaxValue = 1f,
			PageSize = 0.1f,
			IncrementAmount = 0.1f,
			Value = _effectsVolume,
			Paddle = 
			{
				RectController = 
				{
					PaddleSizeMode = PaddleSizeMode.Pixels,
					PaddlePixelSize = 28f
				}
			}
		};
		page.AddChild(effectsVolume.WrapInLabeledBox(Strings.KeyString("Settings/Audio/EffectsVol"), 35f, 32f));
		effectsVolume.ValueChanged += delegate
		{
			_effectsVolume = effectsVolume.Value;
			// Previews the effective level, for example 0.5 effects under 0.8 master plays at 0.4.
			PlayVolumeTone(effectsVolume.Value * masterVolume.Value, GameApp.Rules.Menus.EffectsVolumeAdjustSound, page);
		};
		ScrollBar interfaceVolume = new ScrollBar
		{
			ToolTips = 
			{
				TextProvider = Strings.KeyString("Settings/Audio/InterfaceVolTip")
			},
			MinValue = 0f,
			MaxValue = 1f,
			PageSize = 0.1f,
			IncrementAmount = 0.1f,
			Value = _interfaceVolume,
			Paddle = 
			{
				RectController = 
				{
					PaddleSizeMode = PaddleSizeMode.Pixels,
					PaddlePixelSize = 28f
				}
			}
		};
		page.AddChild(interfaceVolume.WrapInLabeledBox(Strings.KeyString("Settings/Audio/InterfaceVol"), 35f, 32f));
		interfaceVolume.ValueChanged += delegate
		{
			_interfaceVolume = interfaceVolume.Value;
			PlayVolumeTone(interfaceVolume.Value * masterVolume.Value, GameApp.Rules.Menus.InterfaceVolumeAdjustSound, page);
		};
		ToggleButton muteWhenUnfocused = new ToggleButton(ToggleButton.Style.Checkbox)
		{
			TextProvider = Strings.KeyString("Settings/Audio/MuteWhenUnfocused"),
			ToolTips = 
			{
				TextProvider = Strings.KeyString("Settings/Audio/MuteWhenUnfocusedTip")
			},
			Height = 32f,
			IsSelected = _muteWhenUnfocused
		};
		page.AddChild(muteWhenUnfocused);
		muteWhenUnfocused.SelectionChanged += delegate
		{
			_muteWhenUnfocused = muteWhenUnfocused.IsSelected;
		};
	}

	private void PlayVolumeTone(float volume, Sound sound, ScrollBox page)
	{
		// A new instance is needed when there is none, the old one finished, or a different
		// slider's sound is requested.
		if (_volTone == null || _volTone.IsStopped || _volTone.Sound != sound)
		{
			if (_volTone != null)
			{
				if (!_volTone.IsStopped)
				{
					_volTone.Stop();
				}
				// Balances the Retain taken when that instance was created.
				_volTone.Release();
			}
			_volTone = App.Audio.Play(sound, AudioGroups.Unscaled, volume);
			_volTone.Retain();
			// Lets the first tone end its loop state once the drag ends.
			App.Director.InputEnded += StopTone;
		}
		else
		{
			_volTone.Volume = volume;
			// A second change while the tone still plays turns on looping, so the preview keeps
			// sounding during a drag. The handler is subscribed again to end that loop.
			if (!_volTone.Loop)
			{
				_volTone.Loop = true;
				App.Director.InputEnded += StopTone;
			}
		}
		void StopTone(object sender, EventArgs e)
		{
			// Ends the loop when the UI click is no longer held, the page is inactive, or another
			// director state is on top. Clearing Loop lets the current play run out rather than
			// cutting it off.
			if (!(bool)Inputs.General.UIClick || !page.IsActive || App.Director.PeekState() != page.Root)
			{
				_volTone.Loop = false;
				App.Director.InputEnded -= StopTone;
			}
		}
	}
}
