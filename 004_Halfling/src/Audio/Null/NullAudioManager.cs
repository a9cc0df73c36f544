/*
 * Simulates playback with no output device. The factory builds sounds that keep only their
 * stream's length, and Play creates silent instances that are held both in the manager's list and
 * in their group. Once a frame, HandleEvents advances a real-time clock and drops instances that
 * were stopped since the last call. It then steps each remaining instance by the elapsed time,
 * scaled by the instance's speed and its groups' combined speed. A step fires position callbacks
 * over the range just played, then loops or stops at the sound's end, and an instance that ends
 * leaves the manager's list in that same call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio.Null
{
    /// <summary>
    /// An audio manager without output: sounds load (their lengths are read) and instances play
    /// silently, their positions advancing with real time until they end.
    /// </summary>
    public class NullAudioManager : AudioManager
    {
        /// <summary>
        /// Holds every instance Play created that HandleEvents has not yet seen stopped; each read
        /// or change locks the list itself.
        /// </summary>
        private readonly List<NullSoundInstance> _instances = new List<NullSoundInstance>();
        private readonly RealTimeClock _clock = new RealTimeClock();

        public override AudioGroup DefaultAudioGroup { get; }
        public override SoundFactory Sounds { get; } = new NullSoundFactory();

        public NullAudioManager()
        {
            // The root group has no parent, so its TotalSpeed is its own speed, and Play uses it
            // when no group is given.
            DefaultAudioGroup = CreateAudioGroup("Default", null);
        }

        public override AudioGroup CreateAudioGroup(string name, AudioGroup? parentGroup)
        {
            return new NullAudioGroup(name, parentGroup);
        }

        public override SoundInstance? Play(Sound? sound, AudioGroup? audioGroup, float volume = 1f, float speed = 1f, bool loop = false, FilterParams? filter = null)
        {
            // Arguments are checked before the null-sound test, so a negative volume throws even
            // when there is nothing to play.
            if (volume < 0f) throw new ArgumentOutOfRangeException(nameof(volume), "Volume must not be less than zero.");
            if (speed < 0f) throw new ArgumentOutOfRangeException(nameof(speed), "Speed must not be less than zero.");
            if (sound == null)
                return null;

            // The instance's constructor adds it to the group, so it already appears in the
            // group's Instances before the manager's list holds it.
            var instance = new NullSoundInstance(sound, audioGroup ?? DefaultAudioGroup, volume, speed, loop, filter);
            lock (_instances)
                _instances.Add(instance);
            return instance;
        }

        public override void GetAllSoundInstances(IList<SoundInstance> instances)
        {
            if (instances == null) throw new ArgumentNullException(nameof(instances));

            lock (_instances)
            {
                foreach (var instance in _instances)
                    instances.Add(instance);
            }
        }

        public override void HandleEvents()
        {
            // The clock advances first, so the DeltaTime passed to every instance covers the time
            // since the previous call.
            _clock.AdvanceRealTime();
            NullSoundInstance[] instances;
            lock (_instances)
            {
                // Instances stopped from outside, through Stop or group disposal, are removed
                // before the snapshot so they are not stepped.
                _instances.RemoveAll(i => i.IsStopped);
                // Updates run on a copy outside the list lock, so a callback that starts a sound
                // cannot change the list while it is being walked.
                instances = _instances.ToArray();
            }
            foreach (var instance in instances)
                instance.UpdateState(_clock.DeltaTime);
            // Instances that reached their end during this update are removed now rather than a
            // frame later.
            lock (_instances)
                _instances.RemoveAll(i => i.IsStopped);
        }

        public override string GetDebugText()
        {
            var res = new StringBuilder();
            res.Append($"{GetType().Name}\n");
            lock (_instances)
                res.Append($"  Sound Instances: {_instances.Count}\n");
            return res.ToString();
        }

        private class NullAudioGroup : AudioGroup
        {
            private float _volume = 1;
            private float _speed = 1;

            public override float Volume
            {
                get => _volume;
                set
                {
                    if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
                    _volume = value;
                }
            }

            public override float Speed
            {
                get => _speed;
                set
                {
                    // Zero is allowed and freezes every instance in this group and its subgroups,
                    // because TotalSpeed becomes 0.
                    if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
                    _speed = value;
                }
            }

            public override FilterParams? Filter { get; set; }

            /// <summary>
            /// The speed with the parents' speeds applied.
            /// </summary>
            public float TotalSpeed => Speed * ((ParentGroup as NullAudioGroup)?.TotalSpeed ?? 1f);

            public NullAudioGroup(string name, AudioGroup? parent)
                : base(name, parent)
            {
            }
        }

        /// <summary>
        /// A sound of which only the length is kept.
        /// </summary>
        private class NullSound : Sound
        {
            public override Time Duration { get; }

            public NullSound(CreationParameters createParams, Time duration)
                : base(createParams)
            {
                Duration = duration;
            }
        }

        private class NullSoundFactory : SoundFactory
        {
            protected override Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode,
                StreamingSoundConfig streamingConfig)
            {
                // Only the stream's duration is used, so a stream the sound owns is closed right
                // away, whatever the streaming mode.
                var sound = new NullSound(new Sound.CreationParameters(filepath, streamingMode), stream.Duration);
                if (ownsStream)
                    stream.Dispose();
                return sound;
            }
        }

        private class NullSoundInstance : BaseSoundInstance
        {
            private readonly Sound _sound;
            private readonly AudioGroup _audioGroup;
            /// <summary>
            /// Set only by StopImpl and never cleared, so a stopped instance does not play again.
            /// </summary>
            private bool _stopped;
            private bool _paused;
            private bool _loop;
            private float _volume;
            private float _speed;
            private Time _position;
            /// <summary>
            /// Start of the next callback range; a seek moves it, so skipped positions fire nothing.
            /// </summary>
            private Time _prevPosition = Time.MinValue;

            public override Sound Sound => _sound;
            public override AudioGroup AudioGroup => _audioGroup;
            public override bool IsStopped => _stopped;

            public override bool Paused
            {
                get => _paused;
                // Paused, Loop, Speed and Position are written under _lockObj, so they cannot
                // change partway through UpdateState.
                set { lock (_lockObj) _paused = value; }
            }

            public override bool Loop
            {
                get => _loop;
                set { lock (_lockObj) _loop = value; }
            }

            public override float Volume
            {
                get => _volume;
                set
                {
                    if (value < 0f) throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
                    _volume = value;
                }
            }

            public override float Speed
            {
                get => _speed;
                set
                {
                    if (value < 0f) throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
                    lock (_lockObj) _speed = value;
                }
            }

            public override Time Position
            {
                get => _position;
                set
                {
                    lock (_lockObj)
                    {
                        // The position is not clamped: a value past the duration loops or stops on
                        // the next update that is not paused.
                        _position = value;
                        _prevPosition = value;
                    }
                }
            }

            public override FilterParams? Filter { get; set; }

            public NullSoundInstance(Sound sound, AudioGroup audioGroup, float volume, float speed, bool loop, FilterParams? filter)
            {
                _sound = sound;
                _audioGroup = audioGroup;
                // Goes through the setters, so a negative volume or speed throws before the
                // instance joins its group.
                Volume = volume;
                Speed = speed;
                _loop = loop;
                Filter = filter;
                // Starts at zero while the callback range starts at MinValue, so the first
                // update's range also covers position zero.
                _position = Time.Zero;
                audioGroup.AddInstance(this);
            }

            /// <summary>
            /// Advances the position by <paramref name="dt"/> at the instance's and its groups'
            /// speed; a sound that passes its end loops to the start or stops.
            /// </summary>
            internal void UpdateState(Time dt)
            {
                lock (_lockObj)
                {
                    if (_paused || _stopped)
                        return;

                    // Scales the step by the product of the group speeds up the parent chain; for
                    // example, instance speed 2, group 0.5 and root 1 move the position 0.1 s in a
                    // 0.1 s frame.
                    var groupSpeed = (_audioGroup as NullAudioGroup)?.TotalSpeed ?? 1f;
                    _position += (Time)(_speed * groupSpeed * (float)dt);
                    // Only a position strictly past the end counts; one landing exactly on the
                    // duration keeps playing, and the next positive step ends it.
                    if (_position > _sound.Duration)
                    {
                        if (_loop)
                        {
                            // Fires the remaining callbacks up to MaxValue before wrapping. The
                            // overshoot is dropped: with a 1 s sound at 0.95 s and a 0.1 s step,
                            // the position becomes 0, not 0.05.
                            InvokePositionCallbacks(_prevPosition, Time.MaxValue);
                            _position = Time.Zero;
                            _prevPosition = Time.MinValue;
                        }
                        else
                        {
                            // Clamped before the last callbacks and Stop, so Position reads as the
                            // duration once the sound has finished.
                            _position = _sound.Duration;
                            InvokePositionCallbacks(_prevPosition, Time.MaxValue);
                            Stop();
                            return;
                        }
                    }
                    // After a wrap, this range runs from MinValue to zero, so callbacks at the
                    // start fire again on each lap.
                    InvokePositionCallbacks(_prevPosition, _position);
                    _prevPosition = _position;
                }
            }

            protected override void StopImpl()
            {
                _stopped = true;
                // Leaving the group here keeps PauseAll and the group's Instances from seeing the
                // finished sound; the manager's list drops it in HandleEvents.
                _audioGroup.RemoveInstance(this);
            }

            protected override void ReleaseToManagerImpl()
            {
                // Instances are not pooled; the manager drops them once stopped.
            }
        }
    }
}
