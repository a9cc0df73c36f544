using System;
using System.Collections.Concurrent;
using System.IO;
using Halfling.Timing;

namespace Halfling.Audio
{
    /// <summary>
    /// A readable, seekable stream of interleaved audio samples. Length and Position are in bytes.
    /// </summary>
    public abstract class SoundStream : Stream
    {
        private static readonly ConcurrentDictionary<string, Func<string, SoundStream>> s_factories = CreateDefaultFactories();

        /// <summary>
        /// Samples per second, per channel.
        /// </summary>
        public abstract int Frequency { get; }
        public abstract int ChannelCount { get; }
        /// <summary>
        /// The size of one sample of one channel.
        /// </summary>
        public abstract int BytesPerSample { get; }
        public abstract SoundStreamEncoding Encoding { get; }

        /// <summary>
        /// The size of one sample of all channels.
        /// </summary>
        public int BytesPerBlock => ChannelCount * BytesPerSample;

        /// <summary>
        /// The number of samples per channel.
        /// </summary>
        public long SampleCount => Length / BytesPerBlock;

        /// <summary>
        /// The length of the sound at normal speed.
        /// </summary>
        public Time Duration => (Time)((double)SampleCount / Frequency);

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;

        /// <summary>
        /// Opens a sound file by its extension (.wav and .ogg, plus those added through
        /// <see cref="SetFactoryForExtension"/>).
        /// </summary>
        /// <exception cref="NotSupportedException">No factory reads the extension.</exception>
        public static SoundStream FromFile(string filepath)
        {
            if (filepath == null) throw new ArgumentNullException(nameof(filepath));

            var extension = Path.GetExtension(filepath).TrimStart('.').ToLowerInvariant();
            if (!s_factories.TryGetValue(extension, out var factory))
                throw new NotSupportedException($"No sound stream reads \".{extension}\" files ({filepath}).");
            return factory(filepath);
        }

        /// <summary>
        /// Makes <see cref="FromFile"/> open files with <paramref name="extension"/> (without the
        /// dot) through <paramref name="factory"/>, replacing any earlier one.
        /// </summary>
        public static void SetFactoryForExtension(string extension, Func<string, SoundStream> factory)
        {
            if (extension == null) throw new ArgumentNullException(nameof(extension));
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            s_factories[extension.TrimStart('.').ToLowerInvariant()] = factory;
        }

        private static ConcurrentDictionary<string, Func<string, SoundStream>> CreateDefaultFactories()
        {
            var factories = new ConcurrentDictionary<string, Func<string, SoundStream>>();
            factories["wav"] = path => new WaveSoundStream(File.OpenRead(path));
            factories["ogg"] = path => new OggVorbisSoundStream(path);
            return factories;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: Position = offset; break;
                case SeekOrigin.Current: Position += offset; break;
                case SeekOrigin.End: Position = Length + offset; break;
            }
            return Position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Sound streams are read-only.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Sound streams are read-only.");
        }
    }
}
