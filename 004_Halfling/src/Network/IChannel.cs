using System;
using System.Collections.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// Something messages can be sent through and received from: a connection, all connections of a
    /// messenger, or a sub-channel split from one of those.
    /// </summary>
    public interface IChannel : IDisposable
    {
        /// <summary>
        /// Raised for every message received.
        /// </summary>
        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Raised when a received message was queued.
        /// </summary>
        event EventHandler<EventArgs> MessageEnqueued;

        /// <summary>
        /// Raised when a queued message was dequeued.
        /// </summary>
        event EventHandler<EventArgs> MessageDequeued;

        /// <summary>
        /// Raised once, when the channel closes.
        /// </summary>
        event EventHandler<EventArgs> Closed;

        /// <summary>
        /// The number of received messages waiting in the queue.
        /// </summary>
        int QueuedMessageCount { get; }

        /// <summary>
        /// False once the channel is closed.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// The connections messages go to.
        /// </summary>
        IEnumerable<Connection> Connections { get; }

        /// <summary>
        /// Closes the channel.
        /// </summary>
        void Close();

        /// <summary>
        /// Sends a message to every connection of the channel that passes <paramref name="forwardFilter"/>
        /// (all when it is null).
        /// </summary>
        void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID>? forwardFilter = null);

        /// <summary>
        /// Sends a message to one connection of the channel.
        /// </summary>
        void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0);

        /// <summary>
        /// Takes the oldest queued message; the caller releases it. Throws when the queue is empty.
        /// </summary>
        Message DequeueMessage();

        /// <summary>
        /// The largest message, in bytes, that goes in one datagram with this mode.
        /// </summary>
        int GetIdealMessageLength(TransmitMode mode);
    }
}
