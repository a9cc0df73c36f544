/*
 * Sends and receives chat as serialized ChatMessage values over a single IChannel with a fixed
 * transmit mode. Each received message raises ChatReceived. When built as a server, the provider
 * also relays the received data to the other connections, so clients reach each other through it.
 */
using System;
using Halfling;
using Halfling.Events;
using Halfling.Network;
using Halfling.Serialization.Binary;

namespace Garvetix.Multiplayer {

    class ChannelChatProvider : IChatProvider {
        private readonly IChannel _channel;
        private readonly TransmitMode _transmitMode;
        private readonly bool _isServer;

        public event Action<ChatMessage> ChatReceived;

        public bool CanSendChat { get => _channel.IsOpen; }

        public ChannelChatProvider(IChannel channel, TransmitMode transmitMode, bool isServer) {
            if (channel == null) {
                throw new ArgumentNullException("channel");
            }
            _channel = channel;
            _transmitMode = transmitMode;
            _isServer = isServer;
            WeakEventHandler.Subscribe(channel, nameof(IChannel.MessageReceived), new EventHandler<MessageReceivedEventArgs>(OnMessageReceived));
        }

        public void SendChat(ChatMessage msg) {
            using(var messageData = MessageData.Alloc()) {
                App.BinarySerializer.Write(messageData.GetWriter(true), msg);
                _channel.SendMessage(messageData, _transmitMode);
            }
        }

        private void OnMessageReceived(object sender, MessageReceivedEventArgs e) {
            var reader = e.Message.Data.GetReader(true);
            var msg = App.BinarySerializer.Read<ChatMessage>(reader);
            ChatReceived?.Invoke(msg);
            if(_isServer) {
                // The filter leaves out the sender's id, so the relay doesn't echo the message
                // back to it.
                _channel.SendMessage(e.Message.Data, _transmitMode, forwardFilter: cid => cid != e.Message.SenderID);
            }
        }
    }

}
