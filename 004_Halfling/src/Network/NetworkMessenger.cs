using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Halfling.Timing;

namespace Halfling.Network
{
    /// <summary>
    /// A messenger that talks to other NetworkMessengers over UDP.<para/>
    /// Received datagrams are queued by the socket's threads; everything else (events, resends, time-outs)
    /// happens inside <see cref="SendReceiveMessages"/>, which the owner calls regularly from one thread.<para/>
    /// Every datagram starts with the application ID (UInt32) and a packet type (byte); datagrams with another
    /// application ID are ignored. Packets (after that header):
    /// <list type="bullet">
    /// <item>Empty: nothing (opens a path through NAT).</item>
    /// <item>ConnectRequest: [UInt64 requester ID][UInt32 request number][request data], resent until answered.</item>
    /// <item>ConnectAccept: [UInt64 acceptor ID][UInt64 requester ID][UInt32 request number].</item>
    /// <item>ConnectDeny: [UInt64 requester ID][UInt32 request number][deny data].</item>
    /// The request number tells a late answer to an earlier request to the same address from the answer to this one.
    /// <item>Data: [byte TransmitMode][byte stream index][UInt32 sequence][message]; the sequence counts per stream
    /// and mode for reliable and volatile messages and is 0 for the others, so every mode has the same room.</item>
    /// <item>Ack: [byte stream index][UInt32 sequence] for each reliable Data received.</item>
    /// <item>Disconnect: [byte 1 if a message follows][message], resent until DisconnectAck.</item>
    /// <item>Ping/Pong: [Double send time], sent after a second without traffic; they measure latency.</item>
    /// <item>Broadcast: [UInt64 sender ID][byte stream index][message], sent to the broadcast address on the
    /// <see cref="Broadcaster"/>'s port and read only by the Broadcaster's socket.</item>
    /// </list>
    /// A connection that hears nothing for <see cref="ConnectionTimeout"/> closes with
    /// <see cref="DisconnectionCause.ConnectionFailure"/>.
    /// </summary>
    public class NetworkMessenger : Messenger
    {
        private enum PacketType : byte
        {
            Empty,
            ConnectRequest,
            ConnectAccept,
            ConnectDeny,
            Data,
            Ack,
            Disconnect,
            DisconnectAck,
            Ping,
            Pong,
            Broadcast,
        }

        private const int HEADER_SIZE = 5;
        private const int BROADCAST_HEADER_SIZE = HEADER_SIZE + 9;
        private const double KEEP_ALIVE_INTERVAL = 1.0;
        private const double CLOSE_FLUSH_TIME = 2.0;
        private const double CLOSE_TIME = 4.0;
        private const double LOSS_RATE_WINDOW = 5.0;

        #region Events

        /// <summary>
        /// Raised when another messenger asks to connect.
        /// </summary>
        public event EventHandler<ConnectionRequestedEventArgs>? ConnectionRequested;

        #endregion
        #region Fields

        private readonly object _sync = new object();
        private readonly uint _appID;
        private readonly IVirtualSocket _socket;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly ConcurrentQueue<(byte[] Data, IPEndPoint Sender)> _received = new ConcurrentQueue<(byte[], IPEndPoint)>();
        private readonly Dictionary<IPEndPoint, UdpConnection> _connections = new Dictionary<IPEndPoint, UdpConnection>();
        private readonly Dictionary<IPEndPoint, ConnectionRequestedEventArgs> _requestsIn = new Dictionary<IPEndPoint, ConnectionRequestedEventArgs>();
        private readonly Dictionary<IPEndPoint, OutgoingRequest> _requestsOut = new Dictionary<IPEndPoint, OutgoingRequest>();
        private readonly MemoryStream _packet = new MemoryStream();
        private readonly BinaryWriter _packetWriter;
        private TaskCompletionSource<object?>? _shutdown;
        private uint _lastRequestNumber;

        private long _bytesReceived;
        private long _bytesSent;
        private double _rateWindowStart;
        private long _rateWindowReceived;
        private long _rateWindowSent;

        #endregion
        #region Properties

        /// <summary>
        /// The open connections.
        /// </summary>
        public RemoteConnectionCollection RemoteConnections { get; } = new RemoteConnectionCollection();

        /// <summary>
        /// A channel over all open connections: it sends to each and receives what any of them receives.
        /// </summary>
        public IChannel Multicaster { get; }

        /// <summary>
        /// A channel to every messenger of the same application on the local network, or null when the
        /// messenger was made without a broadcast port.
        /// </summary>
        public Broadcaster? Broadcaster { get; }

        /// <summary>
        /// Where this messenger is.
        /// </summary>
        public NetworkMessengerState State { get; private set; }

        /// <inheritdoc/>
        public override Time ClockTime => Time.FromSeconds(_clock.Elapsed.TotalSeconds);

        /// <summary>
        /// How long a reliable message, a connection request or a disconnect waits for its answer before it is
        /// sent again.
        /// </summary>
        public Time MessageResendDelay { get; set; } = Time.FromSeconds(0.2);

        /// <summary>
        /// How long a connection may hear nothing before it closes, and how long a connection request waits for
        /// an answer.
        /// </summary>
        public Time ConnectionTimeout { get; set; } = Time.FromSeconds(10);

        /// <summary>
        /// Bytes received in the last second (of the last whole second measured).
        /// </summary>
        public double CurrentBytesReceivedPerSecond { get; private set; }

        /// <summary>
        /// Bytes sent in the last second (of the last whole second measured).
        /// </summary>
        public double CurrentBytesSentPerSecond { get; private set; }

        /// <summary>
        /// Bytes received per second since the messenger started.
        /// </summary>
        public double AverageBytesReceivedPerSecond => Interlocked.Read(ref _bytesReceived) / Math.Max(_clock.Elapsed.TotalSeconds, 1);

        /// <summary>
        /// Bytes sent per second since the messenger started.
        /// </summary>
        public double AverageBytesSentPerSecond => Interlocked.Read(ref _bytesSent) / Math.Max(_clock.Elapsed.TotalSeconds, 1);

        #endregion

        /// <summary>
        /// Constructor: opens a UDP socket (IPv4, all local addresses) on <paramref name="port"/>.
        /// </summary>
        /// <param name="appID">The application ID; only messengers with the same one talk to each other.</param>
        /// <param name="port">The UDP port, or 0 for any free one.</param>
        public NetworkMessenger(int appID, int port)
            : this(appID, CreateSocket(port))
        {
        }

        /// <summary>
        /// Constructor: talks through <paramref name="socket"/>, which this messenger closes when it shuts down.
        /// </summary>
        /// <param name="appID">The application ID; only messengers with the same one talk to each other.</param>
        /// <param name="socket">The socket to send and receive through.</param>
        public NetworkMessenger(int appID, IVirtualSocket socket)
            : base(new MessengerID(NewID()))
        {
            _appID = unchecked((uint)appID);
            _socket = socket ?? throw new ArgumentNullException(nameof(socket));
            _packetWriter = new BinaryWriter(_packet);
            Multicaster = new MulticastChannel(this);
            _socket.PacketReceivedAsync += OnPacketReceivedAsync;
        }

        /// <summary>
        /// Constructor: opens a UDP socket (IPv4, all local addresses) on <paramref name="port"/>, with a
        /// <see cref="Broadcaster"/> on <paramref name="broadcastPort"/>.
        /// </summary>
        /// <param name="appID">The application ID; only messengers with the same one talk to each other.</param>
        /// <param name="port">The UDP port, or 0 for any free one.</param>
        /// <param name="broadcastPort">The UDP port every messenger of the application broadcasts to and listens on.</param>
        public NetworkMessenger(int appID, int port, int broadcastPort)
            : this(appID, CreateSocket(port), broadcastPort)
        {
        }

        /// <summary>
        /// Constructor: talks through <paramref name="socket"/>, which this messenger closes when it shuts down,
        /// with a <see cref="Broadcaster"/> on <paramref name="broadcastPort"/>.
        /// </summary>
        /// <param name="appID">The application ID; only messengers with the same one talk to each other.</param>
        /// <param name="socket">The socket to send and receive through; broadcasts leave through it too.</param>
        /// <param name="broadcastPort">The UDP port every messenger of the application broadcasts to and listens on.</param>
        public NetworkMessenger(int appID, IVirtualSocket socket, int broadcastPort)
            : this(appID, socket)
        {
            Broadcaster = new Broadcaster(this, broadcastPort);
        }

        /// <summary>
        /// Opens the UDP socket (IPv4, all local addresses) a messenger made with a port talks through.
        /// Broadcasting is allowed so the Broadcaster's messages leave from this socket, with its address.
        /// </summary>
        /// <param name="port">The UDP port, or 0 for any free one.</param>
        public static IVirtualSocket CreateSocket(int port) => new NonVirtualSocket(new UdpClient(new IPEndPoint(IPAddress.Any, port)) { EnableBroadcast = true }, null, true);

        private static ulong NewID()
        {
            Span<byte> bytes = stackalloc byte[8];
            ulong id;
            do
            {
                RandomNumberGenerator.Fill(bytes);
                id = BitConverter.ToUInt64(bytes);
            }
            while(id == 0);
            return id;
        }

        #region Public Methods

        /// <summary>
        /// Handles the datagrams received since the last call (raising the events), resends what is still
        /// unacknowledged, keeps connections alive and closes those that timed out.
        /// </summary>
        public void SendReceiveMessages()
        {
            lock(_sync)
            {
                if(State == NetworkMessengerState.Shutdown)
                    return;

                while(_received.TryDequeue(out var datagram))
                    ProcessPacket(datagram.Data, datagram.Sender);
                Broadcaster?.DeliverReceived();
                InvokeBeforeSendMessages();

                double now = Now;
                foreach(var request in _requestsOut.Values.ToArray())
                {
                    if(now - request.Started > ConnectionTimeout)
                        FinishRequest(request, new ConnectionResult(ConnectionResponse.TimedOut, null, null));
                    else if(now - request.LastSent >= MessageResendDelay)
                        SendRequest(request);
                }
                foreach(var connection in _connections.Values.ToArray())
                    connection.Update(now);

                if(now - _rateWindowStart >= 1)
                {
                    long received = Interlocked.Read(ref _bytesReceived);
                    CurrentBytesReceivedPerSecond = (received - _rateWindowReceived) / (now - _rateWindowStart);
                    CurrentBytesSentPerSecond = (_bytesSent - _rateWindowSent) / (now - _rateWindowStart);
                    _rateWindowReceived = received;
                    _rateWindowSent = _bytesSent;
                    _rateWindowStart = now;
                }

                if(State == NetworkMessengerState.ShuttingDown && _connections.Count == 0)
                {
                    State = NetworkMessengerState.Shutdown;
                    _socket.PacketReceivedAsync -= OnPacketReceivedAsync;
                    _socket.Close();
                    Broadcaster?.OnMessengerShutdown();
                    _shutdown!.TrySetResult(null);
                }
            }
        }

        /// <summary>
        /// Asks the messenger at <paramref name="endPoint"/> to connect, sending <paramref name="data"/> (copied)
        /// with the request. The task ends when the other side answers, when <see cref="ConnectionTimeout"/>
        /// passes or when the request is cancelled; it only moves on while SendReceiveMessages is called.
        /// A second call for the same address while one is waiting gets the same task.
        /// </summary>
        public Task<ConnectionResult> ConnectTo(IPEndPoint endPoint, MessageData data)
        {
            if(endPoint == null)
                throw new ArgumentNullException(nameof(endPoint));
            if(data == null)
                throw new ArgumentNullException(nameof(data));

            lock(_sync)
            {
                if(State != NetworkMessengerState.Running)
                    throw new InvalidOperationException("The NetworkMessenger is shutting down.");
                if(_requestsOut.TryGetValue(endPoint, out var existing))
                    return existing.Result.Task;

                // Sent before it is registered: an address the socket cannot send to throws here, once.
                var request = new OutgoingRequest(endPoint, ++_lastRequestNumber, data.GetStream().GetBuffer().AsSpan(0, data.Length).ToArray(), Now);
                SendRequest(request);
                _requestsOut.Add(endPoint, request);
                return request.Result.Task;
            }
        }

        /// <summary>
        /// As <see cref="ConnectTo(IPEndPoint, MessageData)"/>, with the address given as a name or an IP
        /// address (a name is looked up first).
        /// </summary>
        public async Task<ConnectionResult> ConnectTo(string address, MessageData data, int port)
        {
            if(data == null)
                throw new ArgumentNullException(nameof(data));
            if(IPAddress.TryParse(address, out var ip))
                return await ConnectTo(new IPEndPoint(ip, port), data);

            using var copy = MessageData.Alloc(data.GetStream().GetBuffer(), 0, data.Length);
            var addresses = await Dns.GetHostAddressesAsync(address);
            var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            return await ConnectTo(new IPEndPoint(target, port), copy);
        }

        /// <summary>
        /// Reads an address typed by a user: an IP address or a host name (looked up, IPv4 first), optionally
        /// followed by ":port"; an IPv6 address with a port is written in brackets ("[::1]:35862").
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="defaultPort">The port when <paramref name="address"/> names none.</param>
        /// <exception cref="FormatException">The address or its port is malformed.</exception>
        /// <exception cref="SocketException">The host name cannot be looked up.</exception>
        public IPEndPoint ParseIPEndPoint(string address, int defaultPort)
        {
            if(address == null)
                throw new ArgumentNullException(nameof(address));

            string host = address.Trim();
            string? portText = null;
            if(host.StartsWith('['))
            {
                int close = host.IndexOf(']');
                if(close < 0 || (close + 1 < host.Length && host[close + 1] != ':'))
                    throw new FormatException($"'{address}' is not a valid address.");
                if(close + 1 < host.Length)
                    portText = host.Substring(close + 2);
                host = host.Substring(1, close - 1);
            }
            else
            {
                // Only one colon separates a port; more make a bare IPv6 address.
                int colon = host.IndexOf(':');
                if(colon >= 0 && colon == host.LastIndexOf(':'))
                {
                    portText = host.Substring(colon + 1);
                    host = host.Substring(0, colon);
                }
            }
            if(host.Length == 0)
                throw new FormatException($"'{address}' is not a valid address.");

            int port = defaultPort;
            if(portText != null && (!int.TryParse(portText, out port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort))
                throw new FormatException($"'{portText}' is not a valid port.");

            if(!IPAddress.TryParse(host, out var ip))
            {
                if(Uri.CheckHostName(host) != UriHostNameType.Dns)
                    throw new FormatException($"'{address}' is not a valid address.");
                var addresses = Dns.GetHostAddresses(host);
                ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault()
                    ?? throw new FormatException($"'{host}' has no address.");
            }
            return new IPEndPoint(ip, port);
        }

        /// <summary>
        /// Cancels the waiting connection request to <paramref name="address"/>:<paramref name="port"/>, if any.
        /// </summary>
        public void CancelConnectionRequest(string address, int port)
        {
            if(!IPAddress.TryParse(address, out var ip))
            {
                var addresses = Dns.GetHostAddresses(address);
                ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
            }
            lock(_sync)
                if(_requestsOut.TryGetValue(new IPEndPoint(ip, port), out var request))
                    FinishRequest(request, new ConnectionResult(ConnectionResponse.Canceled, null, null));
        }

        /// <summary>
        /// Cancels every waiting connection request.
        /// </summary>
        public void CancelAllConnectionRequests()
        {
            lock(_sync)
                foreach(var request in _requestsOut.Values.ToArray())
                    FinishRequest(request, new ConnectionResult(ConnectionResponse.Canceled, null, null));
        }

        /// <summary>
        /// Closes every open connection, with <paramref name="message"/> if it is not null.
        /// </summary>
        public void CloseAllConnections(MessageData? message = null)
        {
            lock(_sync)
                foreach(var connection in RemoteConnections.ToArray())
                    connection.Close(message);
        }

        /// <summary>
        /// Sends a datagram with no content to <paramref name="endPoint"/>, which any messenger ignores; it
        /// opens a path through NAT routers on the way.
        /// </summary>
        public void SendEmptyMessage(IPEndPoint endPoint)
        {
            lock(_sync)
            {
                BeginPacket(PacketType.Empty);
                SendPacket(endPoint);
            }
        }

        /// <summary>
        /// Stops the messenger: waiting connection requests are cancelled, incoming ones ignored, and every
        /// connection closes. With <paramref name="withMessage"/> each connection is closed as by
        /// <see cref="Connection.Close()"/> (its last reliable messages delivered, the other side told); without,
        /// the connections are dropped at once and the other side finds out by time-out. Keep calling
        /// SendReceiveMessages while <see cref="State"/> is ShuttingDown; the task ends when the socket is closed.
        /// </summary>
        public Task ShutdownNetworking(bool withMessage = true)
        {
            lock(_sync)
            {
                if(_shutdown != null)
                    return _shutdown.Task;
                _shutdown = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                State = NetworkMessengerState.ShuttingDown;

                CancelAllConnectionRequests();
                _requestsIn.Clear();
                foreach(var connection in _connections.Values.ToArray())
                {
                    if(withMessage)
                        connection.Close(null);
                    else
                        connection.Drop(DisconnectionCause.Deliberate, null);
                }
                return _shutdown.Task;
            }
        }

        /// <summary>
        /// The largest message, in bytes, that fits in one datagram with <paramref name="mode"/>.
        /// </summary>
        public int GetIdealMessageLength(TransmitMode mode) => GetIdealMessageLength(mode, _socket.MaxPacketSize);

        private static int GetIdealMessageLength(TransmitMode mode, int maxPacketSize) => maxPacketSize - HEADER_SIZE - 6;

        #endregion
        #region Packets

        private double Now => _clock.Elapsed.TotalSeconds;

        private static bool IsReliable(TransmitMode mode) => mode >= TransmitMode.Reliable;

        private void OnPacketReceivedAsync(MessageData data, IPEndPoint sender)
        {
            Interlocked.Add(ref _bytesReceived, data.Length);
            _received.Enqueue((data.GetStream().GetBuffer().AsSpan(0, data.Length).ToArray(), sender));
        }

        private BinaryWriter BeginPacket(PacketType type)
        {
            _packet.SetLength(0);
            _packetWriter.Write(_appID);
            _packetWriter.Write((byte)type);
            return _packetWriter;
        }

        private byte[] PacketBytes() => _packet.ToArray();

        private void SendPacket(IPEndPoint destination) => SendPacket(_packet.GetBuffer(), (int)_packet.Length, destination);

        private void SendPacket(byte[] packet, int length, IPEndPoint destination)
        {
            if(State == NetworkMessengerState.Shutdown)
                return;
            using(var data = MessageData.Alloc(packet, 0, length))
            {
                try
                {
                    _socket.SendPacket(data, destination);
                }
                catch(SocketException)
                {
                    // A datagram the network refused counts as lost; what needs to arrive is sent again.
                    return;
                }
            }
            _bytesSent += length;
        }

        private void ProcessPacket(byte[] packet, IPEndPoint sender)
        {
            if(packet.Length < HEADER_SIZE || BitConverter.ToUInt32(packet, 0) != _appID)
                return;

            var reader = new BinaryReader(new MemoryStream(packet, HEADER_SIZE, packet.Length - HEADER_SIZE, false));
            var type = (PacketType)packet[4];
            try
            {
                switch(type)
                {
                    case PacketType.ConnectRequest:
                        OnConnectRequest(sender, reader.ReadMessengerID(), reader.ReadUInt32(), packet, HEADER_SIZE + 12);
                        return;
                    case PacketType.ConnectAccept:
                    {
                        var acceptorID = reader.ReadMessengerID();
                        if(reader.ReadMessengerID() == UniqueID && _requestsOut.TryGetValue(sender, out var request) && reader.ReadUInt32() == request.Number)
                        {
                            var connection = new UdpConnection(this, acceptorID, sender);
                            OpenConnection(connection);
                            FinishRequest(request, new ConnectionResult(ConnectionResponse.Accepted, connection, null));
                        }
                        return;
                    }
                    case PacketType.ConnectDeny:
                    {
                        if(reader.ReadMessengerID() == UniqueID && _requestsOut.TryGetValue(sender, out var request) && reader.ReadUInt32() == request.Number)
                        {
                            var data = MessageData.Alloc(packet, HEADER_SIZE + 12, packet.Length - HEADER_SIZE - 12);
                            var message = Message.Alloc(data, null, sender, null, TransmitMode.Reliable);
                            data.Release();
                            FinishRequest(request, new ConnectionResult(ConnectionResponse.Denied, null, message));
                        }
                        return;
                    }
                    case PacketType.Disconnect:
                        if(!_connections.ContainsKey(sender))
                        {
                            // The connection is already gone here; the other side still waits for the answer.
                            BeginPacket(PacketType.DisconnectAck);
                            SendPacket(sender);
                            return;
                        }
                        break;
                    case PacketType.Empty:
                    case PacketType.Broadcast:
                        return;
                }

                if(_connections.TryGetValue(sender, out var conn))
                    conn.Receive(type, reader, packet);
            }
            catch(EndOfStreamException)
            {
                // A truncated datagram is dropped like a lost one.
            }
        }

        /// <summary>
        /// Sends <paramref name="data"/> as a Broadcast packet to the broadcast address on <paramref name="port"/>.
        /// </summary>
        internal void SendBroadcast(MessageData data, byte streamIndex, int port)
        {
            lock(_sync)
            {
                var writer = BeginPacket(PacketType.Broadcast);
                writer.Write(UniqueID);
                writer.Write(streamIndex);
                data.WriteTo(writer, false);
                SendPacket(new IPEndPoint(IPAddress.Broadcast, port));
            }
        }

        /// <summary>
        /// The message of a Broadcast packet another messenger of this application sent, or null for any other
        /// datagram (this messenger's own broadcasts included). The caller releases the message.
        /// </summary>
        internal Message? ReadBroadcast(byte[] packet, IPEndPoint sender, Broadcaster broadcaster)
        {
            if(packet.Length < BROADCAST_HEADER_SIZE || BitConverter.ToUInt32(packet, 0) != _appID || (PacketType)packet[4] != PacketType.Broadcast)
                return null;
            var senderID = new MessengerID(BitConverter.ToUInt64(packet, HEADER_SIZE));
            if(senderID == UniqueID)
                return null;

            var data = MessageData.Alloc(packet, BROADCAST_HEADER_SIZE, packet.Length - BROADCAST_HEADER_SIZE);
            var message = Message.Alloc(data, senderID, sender, broadcaster, TransmitMode.None, packet[HEADER_SIZE + 8]);
            data.Release();
            return message;
        }

        /// <summary>
        /// The largest message, in bytes, that fits in one Broadcast packet.
        /// </summary>
        internal int GetIdealBroadcastLength() => _socket.MaxPacketSize - BROADCAST_HEADER_SIZE;

        /// <summary>
        /// The lock everything that sends or handles what was received takes.
        /// </summary>
        internal object SyncRoot => _sync;

        private void OnConnectRequest(IPEndPoint sender, MessengerID requesterID, uint requestNumber, byte[] packet, int dataOffset)
        {
            if(State != NetworkMessengerState.Running || _requestsIn.ContainsKey(sender))
                return;

            if(_connections.TryGetValue(sender, out var existing))
            {
                if(existing.TargetID == requesterID && existing.IsOpen)
                {
                    // The accept was lost: say it again.
                    existing.RequestNumber = requestNumber;
                    SendAccept(existing);
                    return;
                }
                // The other side started over from the same address; the old connection is dead.
                existing.Drop(DisconnectionCause.ConnectionFailure, null);
            }

            var connection = new UdpConnection(this, requesterID, sender) { RequestNumber = requestNumber };
            var data = MessageData.Alloc(packet, dataOffset, packet.Length - dataOffset);
            var message = Message.Alloc(data, requesterID, sender, null, TransmitMode.Reliable);
            data.Release();

            var args = new ConnectionRequestedEventArgs(message, connection, Decide);
            _requestsIn.Add(sender, args);
            try
            {
                ConnectionRequested?.Invoke(this, args);
                if(ConnectionRequested == null)
                    args.Deny();
            }
            finally
            {
                message.Release();
            }
        }

        private void Decide(ConnectionRequestedEventArgs args, MessageData? denyMessage)
        {
            lock(_sync)
            {
                var connection = (UdpConnection)args.Connection;
                if(!_requestsIn.Remove(connection.TargetEndPoint) || State != NetworkMessengerState.Running)
                    return;

                if(denyMessage == null)
                {
                    OpenConnection(connection);
                    SendAccept(connection);
                }
                else
                {
                    var writer = BeginPacket(PacketType.ConnectDeny);
                    writer.Write(connection.TargetID);
                    writer.Write(connection.RequestNumber);
                    denyMessage.WriteTo(writer, false);
                    SendPacket(connection.TargetEndPoint);
                }
            }
        }

        private void SendAccept(UdpConnection connection)
        {
            var writer = BeginPacket(PacketType.ConnectAccept);
            writer.Write(UniqueID);
            writer.Write(connection.TargetID);
            writer.Write(connection.RequestNumber);
            SendPacket(connection.TargetEndPoint);
        }

        private void SendRequest(OutgoingRequest request)
        {
            var writer = BeginPacket(PacketType.ConnectRequest);
            writer.Write(UniqueID);
            writer.Write(request.Number);
            writer.Write(request.Data);
            SendPacket(request.EndPoint);
            request.LastSent = Now;
        }

        private void FinishRequest(OutgoingRequest request, ConnectionResult result)
        {
            _requestsOut.Remove(request.EndPoint);
            request.Result.TrySetResult(result);
        }

        private void OpenConnection(UdpConnection connection)
        {
            _connections.Add(connection.TargetEndPoint, connection);
            connection.Open(Now);
            RemoteConnections.Add(connection);
        }

        private void Deliver(UdpConnection connection, Message message)
        {
            connection.Deliver(message);
            if(connection.IsOpen)
                ((MulticastChannel)Multicaster).Deliver(message);
        }

        #endregion
        #region Inner Types

        private sealed class OutgoingRequest
        {
            public readonly IPEndPoint EndPoint;
            public readonly uint Number;
            public readonly byte[] Data;
            public readonly double Started;
            public double LastSent;
            public readonly TaskCompletionSource<ConnectionResult> Result = new TaskCompletionSource<ConnectionResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            public OutgoingRequest(IPEndPoint endPoint, uint number, byte[] data, double started)
            {
                EndPoint = endPoint;
                Number = number;
                Data = data;
                Started = started;
            }
        }

        private sealed class Unacknowledged
        {
            public byte[] Packet = null!;
            public double FirstSent;
            public double LastSent;
            public bool Resent;
        }

        /// <summary>
        /// One connection and the state of its streams.
        /// </summary>
        private sealed class UdpConnection : RemoteConnection
        {
            private enum ConnectionState { Requested, Open, Closing, Closed }

            private readonly NetworkMessenger _messenger;
            private readonly IPEndPoint _endPoint;
            private ConnectionState _state;
            private double _lastReceived;
            private double _lastSent;
            private double _closeStarted;
            private double _lastDisconnectSent;
            private byte[]? _closeMessage;
            private double _roundTrip = -1;
            private double _lossWindowStart;
            private float _lossRate;
            private int _reliableSends;
            private int _acks;

            // The socket's largest datagram when the connection opened: a socket that tunnels (VirtualLanSocket)
            // takes smaller ones once it tunnels through a connection, and that connection must keep its size.
            private int _maxPacketSize;

            private readonly uint[] _reliableSent = new uint[256];
            private readonly uint[] _reliableExpected = new uint[256];
            private readonly uint[] _volatileSent = new uint[256];
            private readonly uint[] _volatileReceived = new uint[256];
            private readonly Dictionary<(byte Stream, uint Sequence), Unacknowledged> _unacknowledged = new Dictionary<(byte, uint), Unacknowledged>();
            private readonly Dictionary<(byte Stream, uint Sequence), (TransmitMode Mode, byte[] Data)> _early = new Dictionary<(byte, uint), (TransmitMode, byte[])>();

            public UdpConnection(NetworkMessenger messenger, MessengerID id, IPEndPoint endPoint)
                : base(id, messenger)
            {
                _messenger = messenger;
                _endPoint = endPoint;
            }

            public override IPEndPoint TargetEndPoint => _endPoint;

            /// <summary>
            /// The number of the request this connection answers (accepted or denied).
            /// </summary>
            public uint RequestNumber { get; set; }

            public override Time Latency => Time.FromSeconds(Math.Max(_roundTrip, 0) / 2);

            public override bool IsOpen => _state == ConnectionState.Open;

            public override float CurrentUnreliableMessageLossRate => _lossRate;

            public override int GetIdealMessageLength(TransmitMode mode) => NetworkMessenger.GetIdealMessageLength(mode, _maxPacketSize);

            public void Open(double now)
            {
                _maxPacketSize = _messenger._socket.MaxPacketSize;
                _state = ConnectionState.Open;
                _lastReceived = now;
                _lastSent = now;
                _lossWindowStart = now;
            }

            public override void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
            {
                if(data == null)
                    throw new ArgumentNullException(nameof(data));
                if(data.Length > GetIdealMessageLength(mode))
                    throw new InvalidOperationException($"Cannot send messages longer than {GetIdealMessageLength(mode)} bytes with {mode}. Attempted to send {data.Length} bytes.");

                lock(_messenger._sync)
                {
                    // Messages to a connection that closed meanwhile are dropped, as the other side is gone.
                    if(_state != ConnectionState.Open)
                        return;

                    var writer = _messenger.BeginPacket(PacketType.Data);
                    writer.Write((byte)mode);
                    writer.Write(streamIndex);
                    if(IsReliable(mode))
                        writer.Write(_reliableSent[streamIndex]);
                    else
                        writer.Write(mode == TransmitMode.Volatile ? ++_volatileSent[streamIndex] : 0u);
                    data.WriteTo(writer, false);

                    if(IsReliable(mode))
                    {
                        double now = _messenger.Now;
                        _unacknowledged.Add((streamIndex, _reliableSent[streamIndex]++), new Unacknowledged { Packet = _messenger.PacketBytes(), FirstSent = now, LastSent = now });
                        _reliableSends++;
                    }
                    Send();
                }
            }

            public override void Close(MessageData? message)
            {
                lock(_messenger._sync)
                {
                    if(_state != ConnectionState.Open)
                        return;
                    _state = ConnectionState.Closing;
                    _closeStarted = _messenger.Now;
                    _lastDisconnectSent = double.NegativeInfinity;
                    _closeMessage = message?.GetStream().GetBuffer().AsSpan(0, message.Length).ToArray();
                    _messenger.RemoteConnections.Remove(this, DisconnectionCause.Deliberate, null);
                    InvokeClosed(DisconnectionCause.Deliberate, null);
                }
            }

            /// <summary>
            /// Forgets the connection at once, without telling the other side.
            /// </summary>
            public void Drop(DisconnectionCause cause, Message? message)
            {
                bool wasOpen = _state == ConnectionState.Open;
                _state = ConnectionState.Closed;
                _messenger._connections.Remove(_endPoint);
                if(wasOpen)
                {
                    _messenger.RemoteConnections.Remove(this, cause, message);
                    InvokeClosed(cause, message);
                }
            }

            public void Update(double now)
            {
                if(_state == ConnectionState.Closing && now - _closeStarted > CLOSE_TIME)
                {
                    Drop(DisconnectionCause.Deliberate, null);
                    return;
                }
                if(now - _lastReceived > _messenger.ConnectionTimeout)
                {
                    Drop(DisconnectionCause.ConnectionFailure, null);
                    return;
                }

                if(now - _lossWindowStart >= LOSS_RATE_WINDOW)
                {
                    // Every reliable datagram sent (resends too) should come back as one acknowledgement.
                    if(_reliableSends > 0)
                        _lossRate = Math.Max(0, 1 - _acks / (float)_reliableSends);
                    _reliableSends = _acks = 0;
                    _lossWindowStart = now;
                }

                foreach(var unacknowledged in _unacknowledged.Values)
                    if(now - unacknowledged.LastSent >= _messenger.MessageResendDelay)
                    {
                        unacknowledged.LastSent = now;
                        unacknowledged.Resent = true;
                        _reliableSends++;
                        _messenger.SendPacket(unacknowledged.Packet, unacknowledged.Packet.Length, _endPoint);
                        _lastSent = now;
                    }

                if(_state == ConnectionState.Closing)
                {
                    // The disconnect goes once everything sent before it arrived, so it cannot overtake it.
                    if((_unacknowledged.Count == 0 || now - _closeStarted > CLOSE_FLUSH_TIME) && now - _lastDisconnectSent >= _messenger.MessageResendDelay)
                    {
                        var writer = _messenger.BeginPacket(PacketType.Disconnect);
                        writer.Write(_closeMessage != null);
                        if(_closeMessage != null)
                            writer.Write(_closeMessage);
                        Send();
                        _lastDisconnectSent = now;
                    }
                }
                else if(now - _lastSent >= KEEP_ALIVE_INTERVAL)
                {
                    _messenger.BeginPacket(PacketType.Ping).Write(now);
                    Send();
                }
            }

            public void Receive(PacketType type, BinaryReader reader, byte[] packet)
            {
                double now = _messenger.Now;
                _lastReceived = now;
                switch(type)
                {
                    case PacketType.Data:
                    {
                        var mode = (TransmitMode)reader.ReadByte();
                        byte stream = reader.ReadByte();
                        uint sequence = reader.ReadUInt32();
                        int offset = (int)reader.BaseStream.Position + HEADER_SIZE;
                        if(_state != ConnectionState.Open)
                            return;

                        if(IsReliable(mode))
                        {
                            var writer = _messenger.BeginPacket(PacketType.Ack);
                            writer.Write(stream);
                            writer.Write(sequence);
                            Send();

                            int ahead = unchecked((int)(sequence - _reliableExpected[stream]));
                            if(ahead > 0)
                                _early.TryAdd((stream, sequence), (mode, packet.AsSpan(offset).ToArray()));
                            else if(ahead == 0)
                            {
                                _reliableExpected[stream]++;
                                Deliver(mode, stream, packet, offset);
                                while(_state == ConnectionState.Open && _early.Remove((stream, _reliableExpected[stream]), out var early))
                                {
                                    _reliableExpected[stream]++;
                                    Deliver(early.Mode, stream, early.Data, 0);
                                }
                            }
                        }
                        else if(mode == TransmitMode.Volatile)
                        {
                            if(unchecked((int)(sequence - _volatileReceived[stream])) > 0)
                            {
                                _volatileReceived[stream] = sequence;
                                Deliver(mode, stream, packet, offset);
                            }
                        }
                        else
                            Deliver(mode, stream, packet, offset);
                        return;
                    }
                    case PacketType.Ack:
                    {
                        var key = (reader.ReadByte(), reader.ReadUInt32());
                        if(_unacknowledged.Remove(key, out var acknowledged))
                        {
                            _acks++;
                            if(!acknowledged.Resent)
                                Measure(now - acknowledged.FirstSent);
                        }
                        return;
                    }
                    case PacketType.Ping:
                        _messenger.BeginPacket(PacketType.Pong).Write(reader.ReadDouble());
                        Send();
                        return;
                    case PacketType.Pong:
                        Measure(now - reader.ReadDouble());
                        return;
                    case PacketType.Disconnect:
                    {
                        _messenger.BeginPacket(PacketType.DisconnectAck);
                        Send();
                        if(reader.ReadBoolean())
                        {
                            var data = MessageData.Alloc(packet, HEADER_SIZE + 1, packet.Length - HEADER_SIZE - 1);
                            var message = Message.Alloc(data, TargetID, _endPoint, this, TransmitMode.Reliable);
                            data.Release();
                            Drop(DisconnectionCause.MessageSent, message);
                            message.Release();
                        }
                        else
                            Drop(DisconnectionCause.Deliberate, null);
                        return;
                    }
                    case PacketType.DisconnectAck:
                        if(_state == ConnectionState.Closing)
                            Drop(DisconnectionCause.Deliberate, null);
                        return;
                }
            }

            public void Deliver(Message message) => InvokeMessageReceived(message);

            private void Deliver(TransmitMode mode, byte stream, byte[] packet, int offset)
            {
                var data = MessageData.Alloc(packet, offset, packet.Length - offset);
                var message = Message.Alloc(data, TargetID, _endPoint, this, mode, stream);
                data.Release();
                try
                {
                    _messenger.Deliver(this, message);
                }
                finally
                {
                    message.Release();
                }
            }

            private void Measure(double roundTrip)
            {
                _roundTrip = _roundTrip < 0 ? roundTrip : _roundTrip * 0.875 + roundTrip * 0.125;
            }

            private void Send()
            {
                _messenger.SendPacket(_endPoint);
                _lastSent = _messenger.Now;
            }
        }

        /// <summary>
        /// The channel over all open connections.
        /// </summary>
        private sealed class MulticastChannel : IChannel
        {
            private readonly NetworkMessenger _messenger;
            private readonly Queue<Message> _receivedMessages = new Queue<Message>();

            public MulticastChannel(NetworkMessenger messenger)
            {
                _messenger = messenger;
            }

            public event EventHandler<MessageReceivedEventArgs>? MessageReceived;
            public event EventHandler<EventArgs>? MessageEnqueued;
            public event EventHandler<EventArgs>? MessageDequeued;
            public event EventHandler<EventArgs>? Closed { add { } remove { } }

            public int QueuedMessageCount => _receivedMessages.Count;

            public bool IsOpen => _messenger.State != NetworkMessengerState.Shutdown;

            public IEnumerable<Connection> Connections => _messenger.RemoteConnections;

            public void Close()
            {
                throw new NotSupportedException("The Multicaster closes with its NetworkMessenger.");
            }

            void IDisposable.Dispose() => Close();

            public void SendMessage(MessageData data, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0, Predicate<MessengerID>? forwardFilter = null)
            {
                lock(_messenger._sync)
                    foreach(var connection in _messenger.RemoteConnections.ToArray())
                        if(forwardFilter == null || forwardFilter(connection.TargetID))
                            connection.SendMessage(data, mode, streamIndex);
            }

            public void SendMessageTo(MessageData data, Connection connection, TransmitMode mode = TransmitMode.Reliable, byte streamIndex = 0)
            {
                ((RemoteConnection)connection).SendMessage(data, mode, streamIndex);
            }

            public Message DequeueMessage()
            {
                var message = _receivedMessages.Dequeue();
                MessageDequeued?.Invoke(this, EventArgs.Empty);
                return message;
            }

            public int GetIdealMessageLength(TransmitMode mode) => _messenger.GetIdealMessageLength(mode);

            /// <summary>
            /// Hands a message received by one of the connections to the handlers, and queues it if one asks.
            /// </summary>
            public void Deliver(Message message)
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
        }

        #endregion
    }
}
