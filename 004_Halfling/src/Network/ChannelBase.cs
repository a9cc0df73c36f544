using System;
using System.Collections.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// The events of <see cref="IChannel"/> and the helpers that raise them, for channels to build on.
    /// </summary>
    public abstract class ChannelBase : IChannel
    {
        /// <inheritdoc/>
        public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? MessageEnqueued;

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? MessageDequeued;

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? Closed;

        /// <inheritdoc/>
        public abstract int QueuedMessageCount { get; }

        /// <inheritdoc/>
        public abstract bool IsOpen { get; }

        /// <inheritdoc/>
        public abstract IEnumerable<Connection> Connections { get; }

        /// <inheritdoc/>
        public abstract void Close();

        void IDisposable.Dispose() => Close();

        /// <inheritdoc/>
        public abstract void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID>? forwardFilter = null);

        /// <inheritdoc/>
        public abstract void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0);

        /// <inheritdoc/>
        public abstract Message DequeueMessage();

        /// <inheritdoc/>
        public abstract int GetIdealMessageLength(TransmitMode mode);

        /// <summary>
        /// Raises <see cref="MessageReceived"/>. With no handler the message is to be queued; otherwise the
        /// handlers decide (they start from false).
        /// </summary>
        protected void InvokeMessageReceived(Message message, out bool enqueue)
        {
            var handler = MessageReceived;
            if(handler == null)
            {
                enqueue = true;
                return;
            }
            var args = new MessageReceivedEventArgs(message, false);
            handler(this, args);
            enqueue = args.Enqueue;
        }

        protected void InvokeMessageEnqueued() => MessageEnqueued?.Invoke(this, EventArgs.Empty);

        protected void InvokeMessageDequeued() => MessageDequeued?.Invoke(this, EventArgs.Empty);

        protected void InvokeClosed() => Closed?.Invoke(this, EventArgs.Empty);
    }
}
