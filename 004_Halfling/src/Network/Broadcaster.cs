using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Halfling.Network
{
    /// <summary>
    /// A channel to every messenger of the same application on the local network, without connections (e.g.
    /// to find games on a LAN). Messages leave from the <see cref="NetworkMessenger"/>'s own socket to the
    /// broadcast address on <see cref="Port"/>, so a received message's <see cref="Message.SenderIPEP"/> is the
    /// address its sender's messenger takes connections on. They are received on a second socket bound to
    /// <see cref="Port"/>, open while <see cref="EnableReceiving"/> is true; the port is shared, so several
    /// messengers on one machine all hear them. A messenger does not receive its own broadcasts.<para/>
    /// Every message is sent once, whatever the mode asked, and arrives as <see cref="TransmitMode.None"/>;
    /// received messages are handed over inside the messenger's SendReceiveMessages.
    /// </summary>
    public sealed class Broadcaster : ChannelBase
    {
        private readonly NetworkMessenger _messenger;
        private readonly ConcurrentQueue<(byte[] Data, IPEndPoint Sender)> _received = new ConcurrentQueue<(byte[], IPEndPoint)>();
        private readonly Queue<Message> _receivedMessages = new Queue<Message>();
        private NonVirtualSocket? _socket;

        internal Broadcaster(NetworkMessenger messenger, int port)
        {
            _messenger = messenger;
            Port = port;
        }

        /// <summary>
        /// The UDP port broadcasts go to and are received on.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// True to listen for broadcasts (a socket is bound to <see cref="Port"/> while it is); false to stop
        /// and drop what was received and not yet handed over. Sending works either way.
        /// </summary>
        /// <exception cref="SocketException">The port cannot be bound.</exception>
        public bool EnableReceiving
        {
            get => _socket != null;
            set
            {
                lock(_messenger.SyncRoot)
                {
                    if(value == (_socket != null))
                        return;
                    if(value)
                    {
                        if(_messenger.State != NetworkMessengerState.Running)
                            throw new InvalidOperationException("The NetworkMessenger is shutting down.");
                        var udp = new UdpClient(AddressFamily.InterNetwork);
                        try
                        {
                            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                        }
                        catch
                        {
                            udp.Close();
                            throw;
                        }
                        _socket = new NonVirtualSocket(udp, null, true);
                        _socket.PacketReceivedAsync += OnPacketReceivedAsync;
                    }
                    else
                        StopReceiving();
                }
            }
        }

        /// <inheritdoc/>
        public override int QueuedMessageCount => _receivedMessages.Count;

        /// <inheritdoc/>
        public override bool IsOpen => _messenger.State != NetworkMessengerState.Shutdown;

        /// <summary>
        /// None: broadcasts go without connections.
        /// </summary>
        public override IEnumerable<Connection> Connections => Enumerable.Empty<Connection>();

        /// <inheritdoc/>
        public override void Close()
        {
            throw new NotSupportedException("The Broadcaster closes with its NetworkMessenger.");
        }

        /// <summary>
        /// Broadcasts <paramref name="data"/> once on <paramref name="streamIndex"/>; <paramref name="mode"/> and
        /// <paramref name="forwardFilter"/> do not apply.
        /// </summary>
        public override void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID>? forwardFilter = null)
        {
            if(data == null)
                throw new ArgumentNullException(nameof(data));
            if(data.Length > GetIdealMessageLength(mode))
                throw new InvalidOperationException($"Cannot broadcast messages longer than {GetIdealMessageLength(mode)} bytes. Attempted to send {data.Length} bytes.");
            if(!IsOpen)
                return;
            _messenger.SendBroadcast(data, streamIndex, Port);
        }

        /// <inheritdoc/>
        public override void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
        {
            throw new NotSupportedException("The Broadcaster has no connections.");
        }

        /// <inheritdoc/>
        public override Message DequeueMessage()
        {
            var message = _receivedMessages.Dequeue();
            InvokeMessageDequeued();
            return message;
        }

        /// <inheritdoc/>
        public override int GetIdealMessageLength(TransmitMode mode) => _messenger.GetIdealBroadcastLength();

        /// <summary>
        /// Hands over the broadcasts received since the last call; the messenger calls it with its lock taken.
        /// </summary>
        internal void DeliverReceived()
        {
            while(_socket != null && _received.TryDequeue(out var datagram))
            {
                var message = _messenger.ReadBroadcast(datagram.Data, datagram.Sender, this);
                if(message == null)
                    continue;
                try
                {
                    InvokeMessageReceived(message, out bool enqueue);
                    if(enqueue)
                    {
                        message.Retain();
                        _receivedMessages.Enqueue(message);
                        InvokeMessageEnqueued();
                    }
                }
                finally
                {
                    message.Release();
                }
            }
        }

        /// <summary>
        /// Stops receiving and raises Closed; the messenger calls it once it has shut down.
        /// </summary>
        internal void OnMessengerShutdown()
        {
            StopReceiving();
            InvokeClosed();
        }

        private void StopReceiving()
        {
            if(_socket == null)
                return;
            _socket.PacketReceivedAsync -= OnPacketReceivedAsync;
            _socket.Close();
            _socket = null;
            _received.Clear();
        }

        private void OnPacketReceivedAsync(MessageData data, IPEndPoint sender)
        {
            _received.Enqueue((data.GetStream().GetBuffer().AsSpan(0, data.Length).ToArray(), sender));
        }
    }
}
