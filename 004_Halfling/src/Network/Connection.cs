using System;
using System.Collections.Generic;

namespace Halfling.Network
{
    /// <summary>
    /// A connection between the local messenger and another one; as a channel it sends to and receives
    /// from that one messenger. Received messages are queued only when a MessageReceived handler asks for it.
    /// </summary>
    public abstract class Connection : IChannel
    {
        private readonly Queue<Message> _receivedMessages = new Queue<Message>();
        private EventHandler<EventArgs>? _channelClosed;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">The ID of the messenger at the other end.</param>
        /// <param name="localMessenger">The local messenger that holds this connection.</param>
        protected Connection(MessengerID id, Messenger localMessenger)
        {
            TargetID = id;
            LocalMessenger = localMessenger;
        }

        #region Events

        /// <inheritdoc/>
        public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? MessageEnqueued;

        /// <inheritdoc/>
        public event EventHandler<EventArgs>? MessageDequeued;

        /// <summary>
        /// Raised once, when the connection closes (from either side or by time-out).
        /// </summary>
        public event EventHandler<ConnectionClosedEventArgs<Connection>>? Closed;

        event EventHandler<EventArgs> IChannel.Closed
        {
            add => _channelClosed += value;
            remove => _channelClosed -= value;
        }

        #endregion
        #region Properties

        /// <summary>
        /// The ID of the messenger at the other end.
        /// </summary>
        public MessengerID TargetID { get; }

        /// <summary>
        /// The local messenger that holds this connection.
        /// </summary>
        public Messenger LocalMessenger { get; protected set; }

        /// <inheritdoc/>
        public int QueuedMessageCount => _receivedMessages.Count;

        /// <inheritdoc/>
        public abstract bool IsOpen { get; }

        IEnumerable<Connection> IChannel.Connections
        {
            get { yield return this; }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Closes the connection, telling the other side (which sees <see cref="DisconnectionCause.Deliberate"/>).
        /// </summary>
        public void Close() => Close(null);

        /// <summary>
        /// Closes the connection, telling the other side with a message (which it sees with
        /// <see cref="DisconnectionCause.MessageSent"/>), or without one when it is null.
        /// </summary>
        public abstract void Close(MessageData? message);

        void IDisposable.Dispose() => Close();

        /// <summary>
        /// Sends a message over this connection.
        /// </summary>
        public abstract void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0);

        void IChannel.SendMessage(MessageData data, TransmitMode mode, byte streamIndex, Predicate<MessengerID>? forwardFilter)
        {
            if(forwardFilter == null || forwardFilter(TargetID))
                SendMessage(data, mode, streamIndex);
        }

        void IChannel.SendMessageTo(MessageData data, Connection connection, TransmitMode mode, byte streamIndex)
        {
            if(connection != this)
                throw new ArgumentException("A connection can only send to itself.", nameof(connection));
            SendMessage(data, mode, streamIndex);
        }

        /// <inheritdoc/>
        public abstract int GetIdealMessageLength(TransmitMode mode);

        /// <inheritdoc/>
        public Message DequeueMessage()
        {
            var message = _receivedMessages.Dequeue();
            MessageDequeued?.Invoke(this, EventArgs.Empty);
            return message;
        }

        /// <summary>
        /// Gets debugging information about this connection.
        /// </summary>
        public virtual string GetDebugText() => $"{GetType().Name} {TargetID}";

        public override string ToString() => GetDebugText();

        /// <summary>
        /// Hands a received message to this connection's handlers, and queues it if one asks for it.
        /// </summary>
        protected void InvokeMessageReceived(Message message)
        {
            var handler = MessageReceived;
            if(handler == null)
                return;
            var args = new MessageReceivedEventArgs(message, false);
            handler(this, args);
            if(args.Enqueue)
            {
                message.Retain();
                _receivedMessages.Enqueue(message);
                MessageEnqueued?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the closed events and drops the queued messages.
        /// </summary>
        protected void InvokeClosed(DisconnectionCause cause, Message? message)
        {
            while(_receivedMessages.Count > 0)
                _receivedMessages.Dequeue().Release();
            Closed?.Invoke(this, new ConnectionClosedEventArgs<Connection>(this, cause, message));
            _channelClosed?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
