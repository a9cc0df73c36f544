/*
 * Exposes an Ogg Vorbis file as a byte stream of float samples that NVorbis decodes on demand.
 * Length and Position are in bytes, converted from the reader's sample counts through
 * BytesPerBlock. One lock covers both seeking and reading, so a seek cannot interleave with a
 * decode.
 */
using System;
using System.Runtime.InteropServices;
using NVorbis;

namespace Halfling.Audio
{
    /// <summary>
    /// The samples of an Ogg Vorbis file, decoded (through NVorbis) to 32-bit floats as they are read.
    /// </summary>
    public class OggVorbisSoundStream : SoundStream
    {
        private readonly VorbisReader _reader;
        private readonly object _lockObj = new object();

        public override int Frequency => _reader.SampleRate;
        public override int ChannelCount => _reader.Channels;
        public override int BytesPerSample => sizeof(float);
        public override SoundStreamEncoding Encoding => SoundStreamEncoding.IEEE_Float;
        /// <summary>
        /// TotalSamples counts samples per channel, so it is multiplied by the size of one block to
        /// give bytes.
        /// </summary>
        public override long Length => _reader.TotalSamples * BytesPerBlock;

        public override long Position
        {
            get
            {
                lock (_lockObj)
                    return _reader.SamplePosition * BytesPerBlock;
            }
            set
            {
                lock (_lockObj)
                    _reader.SamplePosition = Math.Clamp(value / BytesPerBlock, 0, _reader.TotalSamples);
            }
        }

        public OggVorbisSoundStream(string filepath)
        {
            _reader = new VorbisReader(filepath);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        /// <summary>
        /// Reads whole sample blocks only; a buffer smaller than one block reads nothing.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            // Only whole blocks are passed to the decoder, and any leftover bytes at the end of
            // the buffer stay untouched.
            int blocks = buffer.Length / BytesPerBlock;
            var floats = MemoryMarshal.Cast<byte, float>(buffer.Slice(0, blocks * BytesPerBlock));
            lock (_lockObj)
            {
                int total = 0;
                while (total < floats.Length)
                {
                    // ReadSamples may return fewer values than asked, so the loop repeats until
                    // the buffer is full or it returns nothing at the end of the stream.
                    int read = _reader.ReadSamples(floats.Slice(total));
                    if (read <= 0)
                        break;
                    total += read;
                }
                // The total is counted in floats and is converted back to bytes here.
                return total * sizeof(float);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
