/*
 * Holds working copies of the three volumes, read from Settings when the group is created, which
 * three sliders edit and only ApplySettings writes back. Each slider move calls PlayVolumeTone.
 * That method keeps one looping preview sound going while the UI click is held. Further moves of
 * the same slider change its volume in place, and a different slider's sound replaces it.
 */
using System;
using Garvetix.Input;
using Halfling;
using Halfling.Assets;
using Halfling.Audio;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;

namespace Garvetix.Menus
{
	partial class SettingsDialog
	{
		private class AudioSettings : SettingsGroup
		{
			/// <summary>
			/// Initialized from Settings once, at construction; later changes to Settings made
			/// elsewhere are not seen by an open page.
			/// </summary>
			private float _masterVolume = Settings.MasterVolume;
			private float _effectsVolume = Settings.EffectsVolume;
			private float _interfaceVolume = Settings.InterfaceVolume;
			private SoundInstance _volTone;

			public override void ApplySettings() {
				Settings.MasterVolume = this._masterVolume;
				Settings.EffectsVolume = this._effectsVolume;
				Settings.InterfaceVolume = this._interfaceVolume;
			}

			public override void CreateSettingsGui(ScrollBox page) {
				ScrollBar masterVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
				masterVolume.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Audio/MasterVolTip");
				masterVolume.MinValue = 0f;
				masterVolume.MaxValue = 1f;
				masterVolume.PageSize = 0.1f;
				masterVolume.IncrementAmount = 0.1f;
				// Value is set before ValueChanged is subscribed, so seeding the slider from the
				// stored copy cannot play a preview tone.
				masterVolume.Value = this._masterVolume;
				masterVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.PixelSize;
				masterVolume.Paddle.RectController.PaddlePixelSize = 28f;
				WrapInLabeledBox(masterVolume, page, Garvetix.Localization.Strings.KeyString("Settings/Audio/MasterVol"), 35f);
				masterVolume.ValueChanged += ( a, b) => {
						this._masterVolume = masterVolume.Value;
						this.PlayVolumeTone(masterVolume.Value, GameApp.Rules.Menus.MasterVolumeAdjustSound, page);
					};
				ScrollBar effectsVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
				effectsVolume.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Audio/EffectsVolTip");
				effectsVolume.MinValue = 0f;
				effectsVolume.MaxValue = 1f;
				effectsVolume.PageSize = 0.1f;
				effectsVolume.IncrementAmount = 0.1f;
				effectsVolume.Value = this._effectsVolume;
				effectsVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.PixelSize;
				effectsVolume.Paddle.RectController.PaddlePixelSize = 28f;
				WrapInLabeledBox(effectsVolume, page, Garvetix.Localization.Strings.KeyString("Settings/Audio/EffectsVol"), 35f);
				effectsVolume.ValueChanged += ( a, b) => {
						this._effectsVolume = effectsVolume.Value;
						// The tone is heard at the combined level: with master 0.5 and effects 0.8
						// it plays at 0.4.
						this.PlayVolumeTone(effectsVolume.Value * masterVolume.Value, GameApp.Rules.Menus.EffectsVolumeAdjustSound, page);
					};
				ScrollBar interfaceVolume = new ScrollBar(ScrollBar.Direction.Horizontal);
				interfaceVolume.ToolTips.TextProvider = Garvetix.Localization.Strings.KeyString("Settings/Audio/InterfaceVolTip");
				interfaceVolume.MinValue = 0f;
				interfaceVolume.MaxValue = 1f;
				interfaceVolume.PageSize = 0.1f;
				interfaceVolume.IncrementAmount = 0.1f;
				interfaceVolume.Value = this._interfaceVolume;
				interfaceVolume.Paddle.RectController.PaddleSizeMode = PaddleSizeMode.PixelSize;
				interfaceVolume.Paddle.RectController.PaddlePixelSize = 28f;
				WrapInLabeledBox(interfaceVolume, page, Garvetix.Localization.Strings.KeyString("Settings/Audio/InterfaceVol"), 35f);
				interfaceVolume.ValueChanged += ( a, b) => {
						this._interfaceVolume = interfaceVolume.Value;
						this.PlayVolumeTone(interfaceVolume.Value * masterVolume.Value, GameApp.Rules.Menus.InterfaceVolumeAdjustSound, page);
					};
			}

			private void PlayVolumeTone( float volume,  Sound sound,  ScrollBox page) {
				// Declared as null first so the lambda can refer to itself and remove its own
				// subscription once the click is released.
				EventHandler<EventArgs> stopLoopOnRelease = null;
				stopLoopOnRelease = ( sender,  e) => {
						// Runs every frame before input; once the click is no longer held, looping
						// is switched off so the current pass ends on its own, and the handler
						// detaches.
						if (!(bool) (InputButton) Inputs.General.UIClick) {
							this._volTone.Loop = false;
							page.BeforeFrameInput -= stopLoopOnRelease;
						}
					};
				// Same sound still playing: only its volume changes, and the release watcher is
				// reattached only if looping had already been turned off, which avoids stacking
				// duplicate handlers while dragging.
				if (this._volTone != null && !this._volTone.IsStopped && this._volTone.Sound == sound) {
					this._volTone.Volume = volume;
					if (!this._volTone.Loop) {
						this._volTone.Loop = true;
						page.BeforeFrameInput += stopLoopOnRelease;
					}
				} else {
					if (this._volTone != null) {
						if (!this._volTone.IsStopped) {
							this._volTone.Stop();
						}
						this._volTone.Release();
					}
					this._volTone = App.Audio.Play(sound, AudioGroups.Unscaled, volume, 1f, true, null);
					this._volTone.Retain();
					page.BeforeFrameInput += stopLoopOnRelease;
				}
			}
		}
	}
}
