/*
 * Shows the player's fame, with DisplayDelta added, as a label that eases toward each new value
 * over a short interval. While the value moves, a looping tick-up or tick-down sound plays. The
 * label fades out while the mouse is over the miniview. All work happens in the before-draw
 * handler, which compares the target against the last target seen. When the target changes, the
 * handler restarts the ease from the currently shown value.
 */
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Halfling;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Timing;
using System;

namespace Garvetix.Game.Gui
{
    class PlayerFameLabel : Label
    {
        #region Properties

        // Properties

        public CareerGameModeManager GameMode { get; }
        /// <summary>
        /// Added to GameMode.PlayerFame to form the value the label eases toward.
        /// </summary>
        public int DisplayDelta { get; set; }

        #endregion

        #region Private Fields

        // Fields

        private const float LERP_DURATION = 0.5f;
        /// <summary>
        /// Alpha change per second, so a full fade in or out takes 0.25 seconds.
        /// </summary>
        private const float ALPHA_SPEED = 4f;

        private Time _prevFameTime = Time.MinValue;
        /// <summary>
        /// Start and end of the current ease; null until the first draw, which seeds both with the
        /// target so the first value shows without easing.
        /// </summary>
        private int? _prevFame;
        private int? _newFame;
        private Time _lerpDuration;

        private SoundInstance _tickUpSound;
        private SoundInstance _tickDownSound;

        #endregion

        #region Constructors

        // Constructors

        public PlayerFameLabel(CareerGameModeManager gameMode)
        {
            if (gameMode == null)
                throw new ArgumentNullException(nameof(gameMode));
            GameMode = gameMode;

            TextRenderer.XmlFormatting = true;
            ToolTips.TextProvider = Strings.KeyString("Hud/FameTip");
            BeforeFrameDraw += OnBeforeFrameDraw;
        }

        #endregion

        #region Private Methods

        // Logic

        private void OnBeforeFrameDraw(object sender, EventArgs e)
        {
            // _prevFameTime and _lerpDuration mark when the current ease began and how long it
            // lasts.
            var lerpFraction = Mathx.InverseLerp(_prevFameTime, _prevFameTime + _lerpDuration, App.Clock.Time);
            var destFame = GameMode.PlayerFame + DisplayDelta;
            var displayFame = Mathx.Lerp(_prevFame ?? (_prevFame = destFame).Value, _newFame ?? (_newFame = destFame).Value, (double)lerpFraction);
            // On a new target the ease restarts from the value now on screen, so a change mid-ease
            // does not jump.
            if (destFame != _newFame)
            {
                _prevFame = displayFame;
                _prevFameTime = App.Clock.Time;

                var deltaFame = destFame - _newFame.Value;
                var frameTime = deltaFame <= 0 ?
                    -deltaFame - LERP_DURATION :
                    deltaFame - LERP_DURATION;
                var soundDuration = deltaFame <= 0 ?
                    GameApp.Rules.Game.GameGui.FameTickDownSound.Sounds?[0].Duration :
                    GameApp.Rules.Game.GameGui.FameTickUpSound.Sounds?[0].Duration;
                // If the chosen sound has no clips, the product is null and falls back to
                // Time.MaxValue, so the Min yields LERP_DURATION. For example, a rise of 3 gives
                // frameTime 2.5; with a 0.1 s clip the product is 0.25, so the ease lasts 0.25 s.
                _lerpDuration = (Time)Mathx.Min(LERP_DURATION, frameTime * (float?)soundDuration ?? (float)Time.MaxValue);

                _newFame = destFame;
            }
            Text = displayFame.ToXmlFameString();

            // The tick sound follows the direction still to travel and stops once the shown value
            // reaches the target.
            if (destFame > displayFame)
                PlayTickUpSound();
            else if (destFame < displayFame)
                PlayTickDownSound();
            else
                StopTickSounds();

            // The alpha steps toward 0 while the miniview is hovered and toward 1 otherwise,
            // clamped at both ends.
            if (GameMode.Game.Gui.Miniview.IsMouseOver)
                RenderSettings.ColorScale = new Color(1f, 1f, 1f, Mathx.Max(RenderSettings.ColorScale.A - (float)App.Clock.DeltaTime * ALPHA_SPEED, 0f));
            else
                RenderSettings.ColorScale = new Color(1f, 1f, 1f, Mathx.Min(RenderSettings.ColorScale.A + (float)App.Clock.DeltaTime * ALPHA_SPEED, 1f));
        }

        private async void PlayTickUpSound()
        {
            // Turning off Loop, not stopping, is how these methods end a tick sound.
            if (_tickDownSound != null)
                _tickDownSound.Loop = false;
            if (_tickUpSound == null)
            {
                _tickUpSound = App.Audio.Play(GameApp.Rules.Game.GameGui.FameTickUpSound, GameMode.Game.Gui.InterfaceAudioGroup, loop: true);
                if (_tickUpSound != null)
                    await _tickUpSound.UntilStopped();
                // Cleared after the sound stops, so a later rise can start a new loop; while the
                // field is set, repeated calls start nothing.
                _tickUpSound = null;
            }
        }

        private async void PlayTickDownSound()
        {
            if (_tickUpSound != null)
                _tickUpSound.Loop = false;
            if (_tickDownSound == null)
            {
                _tickDownSound = App.Audio.Play(GameApp.Rules.Game.GameGui.FameTickDownSound, AudioGroups.Interface, loop: true);
                if (_tickDownSound != null)
                    await _tickDownSound.UntilStopped();
                _tickDownSound = null;
            }
        }

        private void StopTickSounds()
        {
            if (_tickDownSound != null)
                _tickDownSound.Loop = false;
            if (_tickUpSound != null)
                _tickUpSound.Loop = false;
        }

        #endregion
    }
}
