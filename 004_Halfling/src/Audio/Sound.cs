using System;
using Halfling.IO;
using Halfling.Timing;

namespace Halfling.Audio
{
    /// <summary>
    /// A loaded sound, played through <see cref="AudioManager.Play(Sound, AudioGroup, float, float, bool, FilterParams?)"/>.
    /// </summary>
    public abstract class Sound : IDisposable
    {
        /// <summary>
        /// Where a sound came from and how it was loaded.
        /// </summary>
        public class CreationParameters
        {
            public AbsolutePath Filepath { get; }
            /// <summary>Same as <see cref="Filepath"/>.</summary>
            public AbsolutePath FilePath => Filepath;
            public StreamingMode StreamingMode { get; }

            public CreationParameters(AbsolutePath filepath, StreamingMode streamingMode)
            {
                Filepath = filepath;
                StreamingMode = streamingMode;
            }
        }

        public CreationParameters CreateParams { get; }

        /// <summary>
        /// The length of the sound, played at normal speed.
        /// </summary>
        public abstract Time Duration { get; }

        public bool IsDisposed { get; private set; }

        protected Sound(CreationParameters createParams)
        {
            CreateParams = createParams ?? throw new ArgumentNullException(nameof(createParams));
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            IsDisposed = true;
        }

        public override string ToString()
        {
            return (string)CreateParams.Filepath;
        }
    }
}
