/*
 * Parses the header of a RIFF WAVE file and exposes only the bytes of its data chunk as a seekable
 * sample stream. The constructor walks the chunks in order, takes the format from the fmt chunk,
 * and stops at the data chunk after recording where it starts and how long it is. The position is
 * kept in this class, relative to the data start. Each Read moves the underlying stream to that
 * offset before reading, so bytes outside the data chunk are never returned. The underlying stream
 * belongs to this instance and is disposed with it.
 */
using System;
using System.IO;
using System.Text;

namespace Halfling.Audio
{
    /// <summary>
    /// The samples of a RIFF WAVE file (integer PCM or 32-bit float).
    /// </summary>
    public class WaveSoundStream : SoundStream
    {
        private const int WAVE_FORMAT_PCM = 1;
        private const int WAVE_FORMAT_IEEE_FLOAT = 3;
        private const int WAVE_FORMAT_EXTENSIBLE = 0xFFFE;

        private readonly Stream _stream;
        private readonly long _dataStart;
        private readonly long _dataLength;
        private long _position;

        public override int Frequency { get; }
        public override int ChannelCount { get; }
        public override int BytesPerSample { get; }
        public override SoundStreamEncoding Encoding { get; }
        public override long Length => _dataLength;

        public override long Position
        {
            get => _position;
            // The value is clamped, so a Seek before the start or past the end lands on 0 or
            // Length; with Length 1000, Seek(50, End) gives 1000.
            set => _position = Math.Clamp(value, 0, _dataLength);
        }

        /// <summary>
        /// Reads the header; the stream is owned and closed with this one.
        /// </summary>
        /// <exception cref="InvalidDataException">The stream is not a WAVE file this reads.</exception>
        public WaveSoundStream(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));

            var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            if (ReadTag(reader) != "RIFF")
                throw new InvalidDataException("Not a RIFF file.");
            // The RIFF size is skipped; the chunk sizes and the stream length bound the reading
            // instead.
            reader.ReadInt32();
            if (ReadTag(reader) != "WAVE")
                throw new InvalidDataException("Not a WAVE file.");

            bool hasFormat = false;
            while (true)
            {
                string tag = ReadTag(reader);
                // The size is read unsigned and widened to long, so sizes above 2 GiB do not turn
                // negative.
                long size = reader.ReadUInt32();
                if (tag == "fmt ")
                {
                    int format = reader.ReadUInt16();
                    ChannelCount = reader.ReadUInt16();
                    Frequency = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadUInt16();
                    // Bits per sample become bytes: 16 gives 2, and 24 gives 3.
                    BytesPerSample = reader.ReadUInt16() / 8;
                    if (format == WAVE_FORMAT_EXTENSIBLE && size >= 40)
                    {
                        reader.ReadUInt16();
                        reader.ReadUInt16();
                        reader.ReadUInt32();
                        // The first two bytes of the sub-format GUID hold the format code.
                        format = reader.ReadUInt16();
                        // By now 26 bytes of the chunk have been read (16 basic, then 2, 2, 4 and
                        // 2 of the extension), so this skips the rest of the GUID and anything
                        // after it.
                        stream.Seek(size - 26, SeekOrigin.Current);
                    }
                    else
                        stream.Seek(size - 16, SeekOrigin.Current);

                    // PCM is taken at any sample size, but float only at 4 bytes, to match
                    // IEEE_Float.
                    if (format == WAVE_FORMAT_PCM)
                        Encoding = SoundStreamEncoding.PCM;
                    else if (format == WAVE_FORMAT_IEEE_FLOAT && BytesPerSample == 4)
                        Encoding = SoundStreamEncoding.IEEE_Float;
                    else
                        throw new InvalidDataException($"WAVE format {format} is not supported.");
                    hasFormat = true;
                }
                else if (tag == "data")
                {
                    // BytesPerBlock below depends on the format; without it, ChannelCount is 0 and
                    // the modulo would divide by zero.
                    if (!hasFormat)
                        throw new InvalidDataException("The WAVE data comes before its format.");
                    _dataStart = stream.Position;
                    // A length past the end (as streamed recorders write) is cut to what is there.
                    _dataLength = Math.Min(size, stream.Length - _dataStart);
                    // The length is cut to whole blocks: 1003 bytes with 2 channels of 2 bytes
                    // leave 1000.
                    _dataLength -= _dataLength % BytesPerBlock;
                    // Chunks that come after the data are not parsed.
                    break;
                }
                else
                    // Chunks are padded to an even size.
                    stream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return Read(buffer.AsSpan(offset, count));
        }

        public override int Read(Span<byte> buffer)
        {
            // The count is limited to the bytes left: at position 996 of 1000, a 64-byte buffer
            // gets 4.
            int count = (int)Math.Min(buffer.Length, _dataLength - _position);
            if (count <= 0)
                return 0;
            // The underlying stream is repositioned on every read, because the position lives in
            // this class and not in that stream.
            _stream.Position = _dataStart + _position;
            int read = _stream.Read(buffer.Slice(0, count));
            _position += read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }

        private static string ReadTag(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(4);
            if (bytes.Length < 4)
                throw new InvalidDataException("The WAVE file ends early.");
            return System.Text.Encoding.ASCII.GetString(bytes);
        }
    }
}
