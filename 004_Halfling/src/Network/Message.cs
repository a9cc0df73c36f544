using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;

namespace Halfling.Network
{
    /// <summary>
    /// A received message: its data and where it came from. Pooled and reference counted like
    /// <see cref="MessageData"/>; a message keeps one reference to its data until it goes back to the pool.
    /// </summary>
    public sealed class Message : IDisposable
    {
        private static readonly ConcurrentBag<Message> s_pool = new ConcurrentBag<Message>();

        private int _refCount;

        private Message()
        {
        }

        /// <summary>
        /// The bytes of the message.
        /// </summary>
        public MessageData Data { get; private set; } = null!;

        /// <summary>
        /// The messenger that sent the message, or null when the sender is not a connection (e.g. a
        /// connection request).
        /// </summary>
        public MessengerID? SenderID { get; private set; }

        /// <summary>
        /// The address the message came from, or null when it did not come over a socket.
        /// </summary>
        public IPEndPoint? SenderEP { get; private set; }

        /// <summary>
        /// Same as <see cref="SenderEP"/>.
        /// </summary>
        public IPEndPoint? SenderIPEP => SenderEP;

        /// <summary>
        /// The channel the message was received on.
        /// </summary>
        public IChannel? SourceChannel { get; private set; }

        /// <summary>
        /// How the message was sent.
        /// </summary>
        public TransmitMode Mode { get; private set; }

        /// <summary>
        /// The stream index the message was sent on.
        /// </summary>
        public byte StreamIndex { get; private set; }

        /// <summary>
        /// Gets a message for <paramref name="data"/>, which it retains.
        /// </summary>
        public static Message Alloc(MessageData data, MessengerID? senderID, IPEndPoint? senderEP, IChannel? sourceChannel, TransmitMode mode, byte streamIndex = 0)
        {
            if(data == null)
                throw new ArgumentNullException(nameof(data));
            if(!s_pool.TryTake(out var message))
                message = new Message();

            data.Retain();
            message._refCount = 1;
            message.Data = data;
            message.SenderID = senderID;
            message.SenderEP = senderEP;
            message.SourceChannel = sourceChannel;
            message.Mode = mode;
            message.StreamIndex = streamIndex;
            return message;
        }

        /// <summary>
        /// Adds a reference; each needs a matching <see cref="Release"/>.
        /// </summary>
        public void Retain()
        {
            Interlocked.Increment(ref _refCount);
        }

        /// <summary>
        /// Gives back a reference; the last one releases the data and returns the message to the pool.
        /// </summary>
        public void Release()
        {
            int count = Interlocked.Decrement(ref _refCount);
            if(count == 0)
            {
                Data.Release();
                Data = null!;
                SourceChannel = null;
                SenderEP = null;
                s_pool.Add(this);
            }
            else if(count < 0)
                throw new ObjectDisposedException(nameof(Message), "The Message was released more often than it was allocated or retained.");
        }

        /// <summary>
        /// Same as <see cref="Release"/>.
        /// </summary>
        public void Dispose() => Release();
    }
}
