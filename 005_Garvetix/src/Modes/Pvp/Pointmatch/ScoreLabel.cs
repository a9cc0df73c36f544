/*
 * Shows the local team's score and counts toward each new value over a short time instead of
 * jumping, playing looping tick sounds while the shown number is behind. Before each frame is
 * drawn, the handler works out how far the current count has run on the app clock. When the real
 * score changes, it restarts the count from the number currently shown. The first frame starts
 * from zero, because the shown value begins at the target, which is 0.
 */
using Halfling;
using Halfling.Audio;
using Halfling.Gui;
using Halfling.Timing;
using System;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    class ScoreLabel : Label
    {
        private const float LERP_DURATION = 0.5f;

        private readonly PointmatchGameModeManager _mode;

        private int? _prevPoints;

        private Time _prevPointsTime = Time.MinValue;

        private int _newPoints;

        private Time _lerpDuration;

        private SoundInstance _tickUpSound;

        private SoundInstance _tickDownSound;

        /// <summary>
        /// When false, the frame handler returns at once, so the text stops changing and any
        /// playing tick sound keeps its current loop setting.
        /// </summary>
        public bool UpdatingEnabled { get; set; } = true;

        public ScoreLabel(PointmatchGameModeManager mode)
        {
            if (mode == null)
            {
                throw new ArgumentNullException(nameof(mode));
            }

            _mode = mode;

            this.BeforeFrameDraw += this.OnBeforeFrameDraw;
        }

        private void OnBeforeFrameDraw(object sender, EventArgs e)
        {
            if (!this.UpdatingEnabled)
            {
                return;
            }

            // Progress from the start of the current count, measured on App.Clock and against
            // _lerpDuration; with _prevPoints still null, both ends of the lerp are the target.
            double t = Mathx.InverseLerp((float)_prevPointsTime, (float)(_prevPointsTime + _lerpDuration), (float)App.Clock.Time);
            int lerped = Mathx.Lerp(_prevPoints ?? _newPoints, _newPoints, t);

            // A score change restarts the count from the value shown right now, so a second change
            // in the middle of a count does not jump.
            if (_mode.SimMode.LocalTeamScore != _newPoints)
            {
                _prevPoints = lerped;
                _prevPointsTime = App.Clock.Time;

                int diff = _mode.SimMode.LocalTeamScore - _newPoints;

                // The count lasts at most 0.5 s. With a tick sound it is (|diff| − 0.5) times the
                // sound's duration when that is shorter: a rise of 3 with a 0.1 s sound gives 0.25
                // s. Without a sound the product is null, which falls back to Time.MaxValue, so
                // the count lasts 0.5 s.
                _lerpDuration = (Time)Mathx.Min(LERP_DURATION,
                    diff <= 0 ? (-diff - LERP_DURATION) * (float?)_mode.Rules.PointsTickDownSound?.Sound.Duration ?? (float)Time.MaxValue
                              : (diff - LERP_DURATION) * (float?)_mode.Rules.PointsTickUpSound?.Sound.Duration ?? (float)Time.MaxValue);

                _newPoints = _mode.SimMode.LocalTeamScore;
            }

            this.Text = lerped.ToString("n0");

            // The sound follows the gap between the real score and the shown value, and both loops
            // are released once they match.
            if (_mode.SimMode.LocalTeamScore > lerped)
            {
                this.PlayTickUpSound();
            }
            else if (_mode.SimMode.LocalTeamScore < lerped)
            {
                this.PlayTickDownSound();
            }
            else
            {
                this.StopTickSounds();
            }
        }

        /// <summary>
        /// Turns off looping on the other sound so it ends after its current pass, and starts a new
        /// sound only when none is playing; clearing the field after UntilStopped lets a later call
        /// start it again.
        /// </summary>
        private async void PlayTickUpSound()
        {
            if (_tickDownSound != null)
            {
                _tickDownSound.Loop = false;
            }

            if (_tickUpSound == null && _mode.Rules.PointsTickUpSound != null)
            {
                _tickUpSound = App.Audio.Play(_mode.Rules.PointsTickUpSound, _mode.Game.Gui.InterfaceAudioGroup, true);

                await _tickUpSound.UntilStopped();

                _tickUpSound = null;
            }
        }

        /// <summary>
        /// Mirrors PlayTickUpSound with the two sounds swapped.
        /// </summary>
        private async void PlayTickDownSound()
        {
            if (_tickUpSound != null)
            {
                _tickUpSound.Loop = false;
            }

            if (_tickDownSound == null && _mode.Rules.PointsTickDownSound != null)
            {
                _tickDownSound = App.Audio.Play(_mode.Rules.PointsTickDownSound, AudioGroups.Interface, true);

                await _tickDownSound.UntilStopped();

                _tickDownSound = null;
            }
        }

        /// <summary>
        /// Turns off looping on both sounds so each ends after its current pass rather than
        /// stopping at once.
        /// </summary>
        private void StopTickSounds()
        {
            if (_tickDownSound != null)
            {
                _tickDownSound.Loop = false;
            }

            if (_tickUpSound != null)
            {
                _tickUpSound.Loop = false;
            }
        }
    }
}
