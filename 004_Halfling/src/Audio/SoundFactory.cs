using System;
using System.Collections;
using System.Collections.Generic;
using Halfling.IO;

namespace Halfling.Audio
{
    /// <summary>
    /// Loads sounds for an <see cref="AudioManager"/> and lists those it loaded.
    /// </summary>
    public abstract class SoundFactory : IEnumerable<Sound>
    {
        private readonly List<Sound> _sounds = new List<Sound>();

        /// <summary>
        /// Loads a sound file (any extension <see cref="SoundStream.FromFile"/> reads).
        /// </summary>
        public Sound Load(AbsolutePath filepath, StreamingMode streamingMode = StreamingMode.Auto, StreamingSoundConfig? streamingConfig = null)
        {
            if (filepath == null) throw new ArgumentNullException(nameof(filepath));

            var stream = SoundStream.FromFile((string)filepath);
            Sound sound;
            try
            {
                sound = CreateSound(stream, true, filepath, streamingMode, streamingConfig ?? StreamingSoundConfig.Default);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            lock (_sounds)
                _sounds.Add(sound);
            return sound;
        }

        /// <summary>
        /// Creates the sound of a stream; with <paramref name="ownsStream"/> the sound closes the
        /// stream when done with it.
        /// </summary>
        protected abstract Sound CreateSound(SoundStream stream, bool ownsStream, AbsolutePath filepath, StreamingMode streamingMode,
            StreamingSoundConfig streamingConfig);

        public IEnumerator<Sound> GetEnumerator()
        {
            Sound[] sounds;
            lock (_sounds)
                sounds = _sounds.ToArray();
            return ((IEnumerable<Sound>)sounds).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
