using System;
using System.Collections.Generic;

namespace Halfling.Audio
{
    /// <summary>
    /// Plays sounds: the platform's audio output behind the application's audio groups.
    /// </summary>
    public abstract class AudioManager : IDisposable
    {
        /// <summary>
        /// The root group, which Play uses when given none.
        /// </summary>
        public abstract AudioGroup DefaultAudioGroup { get; }

        /// <summary>
        /// Loads this manager's sounds.
        /// </summary>
        public abstract SoundFactory Sounds { get; }

        public abstract AudioGroup CreateAudioGroup(string name, AudioGroup? parentGroup);

        /// <summary>
        /// Starts playing a sound; null when <paramref name="sound"/> is null.
        /// </summary>
        public abstract SoundInstance? Play(Sound? sound, AudioGroup? audioGroup, float volume = 1f, float speed = 1f, bool loop = false, FilterParams? filter = null);

        /// <summary>
        /// Plays one of the effect's sounds at a volume and speed picked within its ranges; null
        /// when there is no effect or sound.
        /// </summary>
        public SoundInstance? Play(ISoundEffect? soundEffect, AudioGroup? audioGroup = null, bool loop = false)
        {
            var sound = soundEffect?.Sound;
            if (sound == null)
                return null;

            var volume = soundEffect!.VolumeRange.Lerp(System.Random.Shared.NextDouble());
            var speed = soundEffect.SpeedRange.Lerp(System.Random.Shared.NextDouble());
            return Play(sound, audioGroup, volume, speed, loop);
        }

        /// <summary>
        /// Adds every playing instance to <paramref name="instances"/>.
        /// </summary>
        public abstract void GetAllSoundInstances(IList<SoundInstance> instances);

        /// <summary>
        /// Advances playing instances (positions, callbacks, ends); called once a frame.
        /// </summary>
        public abstract void HandleEvents();

        public abstract string GetDebugText();

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
