using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Halfling.Network
{
    /// <summary>
    /// The bytes of one message: a growable buffer with a shared position, read and written through
    /// <see cref="GetReader"/>, <see cref="GetWriter"/> and <see cref="GetStream"/>, which all work on the same
    /// stream. Instances are pooled and reference counted: <see cref="Alloc()"/> hands out one reference,
    /// <see cref="Retain"/> adds one, and <see cref="Release"/> (or Dispose) gives one back; the last release
    /// returns the instance to the pool. This class is thread-safe only for Alloc and Release.
    /// </summary>
    public sealed class MessageData : IDisposable
    {
        private static readonly ConcurrentBag<MessageData> s_pool = new ConcurrentBag<MessageData>();

        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        private int _refCount;

        private MessageData()
        {
            _reader = new BinaryReader(_stream);
            _writer = new BinaryWriter(_stream);
        }

        /// <summary>
        /// The number of bytes in the message.
        /// </summary>
        public int Length => (int)_stream.Length;

        /// <summary>
        /// Gets an empty message.
        /// </summary>
        public static MessageData Alloc() => Alloc(0);

        /// <summary>
        /// Gets an empty message with room for <paramref name="capacity"/> bytes.
        /// </summary>
        public static MessageData Alloc(int capacity)
        {
            if(!s_pool.TryTake(out var data))
                data = new MessageData();
            data._refCount = 1;
            data._stream.SetLength(0);
            if(data._stream.Capacity < capacity)
                data._stream.Capacity = capacity;
            return data;
        }

        /// <summary>
        /// Gets a message holding a copy of <paramref name="count"/> bytes of <paramref name="buffer"/>.
        /// </summary>
        public static MessageData Alloc(byte[] buffer, int offset, int count)
        {
            var data = Alloc(count);
            data._stream.Write(buffer, offset, count);
            data._stream.Position = 0;
            return data;
        }

        /// <summary>
        /// Gets a message holding a copy of <paramref name="count"/> bytes at <paramref name="pointer"/>.
        /// </summary>
        public static unsafe MessageData Alloc(byte* pointer, int count)
        {
            var data = Alloc(count);
            data._stream.Write(new ReadOnlySpan<byte>(pointer, count));
            data._stream.Position = 0;
            return data;
        }

        /// <summary>
        /// Gets a message holding the next <paramref name="count"/> bytes of <paramref name="source"/>, read
        /// from its current position (which moves past them).
        /// </summary>
        public static MessageData Alloc(Stream source, int count)
        {
            var data = Alloc(count);
            data._stream.SetLength(count);
            source.ReadExactly(data._stream.GetBuffer(), 0, count);
            data._stream.Position = 0;
            return data;
        }

        /// <summary>
        /// The stream holding the bytes; its buffer (GetBuffer) holds them from index 0 to <see cref="Length"/>.
        /// </summary>
        /// <param name="copy">True to move the position back to the start first.</param>
        public MemoryStream GetStream(bool copy = false)
        {
            if(copy)
                _stream.Position = 0;
            return _stream;
        }

        /// <summary>
        /// A reader over the bytes, sharing the position with the stream and the writer.
        /// </summary>
        /// <param name="includeNullFlag">True to move the position back to the start first.</param>
        public BinaryReader GetReader(bool includeNullFlag = true)
        {
            if(includeNullFlag)
                _stream.Position = 0;
            return _reader;
        }

        /// <summary>
        /// A writer over the bytes, sharing the position with the stream and the reader. Writing past the end
        /// makes the message longer; nothing is cut off.
        /// </summary>
        /// <param name="includeNullFlag">True to move the position back to the start first.</param>
        public BinaryWriter GetWriter(bool includeNullFlag = true)
        {
            if(includeNullFlag)
                _stream.Position = 0;
            return _writer;
        }

        /// <summary>
        /// Writes all bytes of the message to <paramref name="writer"/>.
        /// </summary>
        /// <param name="includeLength">True to write the length (Int32) before the bytes.</param>
        public void WriteTo(BinaryWriter writer, bool includeLength)
        {
            if(includeLength)
                writer.Write(Length);
            writer.Write(_stream.GetBuffer(), 0, Length);
        }

        /// <summary>
        /// Adds a reference; each needs a matching <see cref="Release"/>. Disposing the returned value gives it
        /// back, so <c>using (data.Retain())</c> keeps the message alive for a block.
        /// </summary>
        public Releaser Retain()
        {
            Interlocked.Increment(ref _refCount);
            return new Releaser(this);
        }

        /// <summary>
        /// Gives back a reference; the last one returns the message to the pool.
        /// </summary>
        public void Release()
        {
            int count = Interlocked.Decrement(ref _refCount);
            if(count == 0)
                s_pool.Add(this);
            else if(count < 0)
                throw new ObjectDisposedException(nameof(MessageData), "The MessageData was released more often than it was allocated or retained.");
        }

        /// <summary>
        /// Same as <see cref="Release"/>.
        /// </summary>
        public void Dispose() => Release();

        /// <summary>
        /// Gives back the reference taken by <see cref="Retain"/> when disposed.
        /// </summary>
        public readonly struct Releaser : IDisposable
        {
            private readonly MessageData _data;

            internal Releaser(MessageData data)
            {
                _data = data;
            }

            public void Dispose() => _data?.Release();
        }
    }
}
