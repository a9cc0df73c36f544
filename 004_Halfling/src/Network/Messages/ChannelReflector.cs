using System;
using System.Collections.Generic;

namespace Halfling.Network.Messages
{
    /// <summary>
    /// Wraps a server's channel so that what one client sends on it reaches the other clients too: each
    /// message received from a connection is sent again to every other connection (with
    /// reflectOnlyReliable, only messages that came reliably). With forwardMyMessages the received
    /// messages are also raised and queued on this channel, so the server reads them as well.
    /// </summary>
    public class ChannelReflector : ChannelBase
    {
        private readonly IChannel _baseChannel;
        private readonly bool _reflectOnlyReliable;
        private readonly bool _forwardMyMessages;
        private readonly Queue<Message> _receivedMessages = new Queue<Message>();

        public ChannelReflector(IChannel baseChannel, bool reflectOnlyReliable = false, bool forwardMyMessages = true)
        {
            _baseChannel = baseChannel ?? throw new ArgumentNullException(nameof(baseChannel));
            _reflectOnlyReliable = reflectOnlyReliable;
            _forwardMyMessages = forwardMyMessages;
            _baseChannel.MessageReceived += OnBaseMessageReceived;
        }

        /// <inheritdoc/>
        public override int QueuedMessageCount => _receivedMessages.Count;

        /// <inheritdoc/>
        public override bool IsOpen => _baseChannel.IsOpen;

        /// <inheritdoc/>
        public override IEnumerable<Connection> Connections => _baseChannel.Connections;

        /// <inheritdoc/>
        public override void Close()
        {
            _baseChannel.MessageReceived -= OnBaseMessageReceived;
            while(_receivedMessages.Count > 0)
                _receivedMessages.Dequeue().Release();
            InvokeClosed();
        }

        /// <inheritdoc/>
        public override void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID>? forwardFilter = null)
            => _baseChannel.SendMessage(data, mode, streamIndex, forwardFilter);

        /// <inheritdoc/>
        public override void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
            => _baseChannel.SendMessageTo(data, connection, mode, streamIndex);

        /// <inheritdoc/>
        public override Message DequeueMessage()
        {
            if(_receivedMessages.Count == 0)
                throw new InvalidOperationException("There are no queued messages to receive.");
            var result = _receivedMessages.Dequeue();
            InvokeMessageDequeued();
            return result;
        }

        /// <inheritdoc/>
        public override int GetIdealMessageLength(TransmitMode mode) => _baseChannel.GetIdealMessageLength(mode);

        private void OnBaseMessageReceived(object? sender, MessageReceivedEventArgs e)
        {
            var message = e.Message;
            // The base channel keeps nothing: this channel decides what is queued.
            e.Enqueue = false;

            if(message.SenderID is MessengerID senderID && (!_reflectOnlyReliable || message.Mode == TransmitMode.Reliable))
                _baseChannel.SendMessage(message.Data, message.Mode, message.StreamIndex, id => id != senderID);

            if(_forwardMyMessages)
            {
                InvokeMessageReceived(message, out bool enqueue);
                if(enqueue)
                {
                    message.Retain();
                    _receivedMessages.Enqueue(message);
                    InvokeMessageEnqueued();
                }
            }
        }
    }
}
