/*
 * Drives NetworkMessenger pairs on one thread by calling SendReceiveMessages on each in a loop
 * until a condition holds. The first test links them through LossySocket, which drops and reorders
 * outgoing datagrams, and checks that connection data decides acceptance, that two reliable
 * streams arrive complete and in order, and that a volatile stream only loses messages. The second
 * uses real ports to check each way a connection closes; the third checks address parsing. Every
 * payload is a single Int32 written by Int.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Halfling.Network;
using Xunit;

namespace Tests.Engine.Network
{
    public class NetworkMessengerTests
    {
        private const int AppID = 12345;

        [Fact]
        public void ReliableMessagesArriveOnceAndInOrderPerStreamDespiteLossAndReordering_VolatileOnesNeverGoBack()
        {
            var serverSocket = new LossySocket();
            var server = new NetworkMessenger(AppID, serverSocket);
            var client = new NetworkMessenger(AppID, new LossySocket());
            var received = new List<(byte Stream, TransmitMode Mode, int Value)>();
            server.Multicaster.MessageReceived += (sender, e) =>
                received.Add((e.Message.StreamIndex, e.Message.Mode, e.Message.Data.GetReader().ReadInt32()));
            server.ConnectionRequested += (sender, e) =>
            {
                // Only a request carrying 7 is accepted, so the first attempt, carrying 8, gets
                // Denied.
                if(e.Message.Data.GetReader().ReadInt32() == 7)
                    e.Accept();
                else
                    e.Deny();
            };

            using(var wrongData = Int(8))
            {
                var denied = client.ConnectTo(serverSocket.EndPoint, wrongData);
                PumpUntil(() => denied.IsCompleted, server, client);
                Assert.Equal(ConnectionResponse.Denied, denied.Result.Response);
            }
            using var data = Int(7);
            var task = client.ConnectTo(serverSocket.EndPoint, data);
            PumpUntil(() => task.IsCompleted, server, client);
            var connection = task.Result.Connection;
            Assert.Equal(server.UniqueID, connection.TargetID);

            // Thirty Int32 messages go out on each of streams 0 and 1 as Reliable and on stream 2
            // as Volatile.
            foreach(var (mode, stream) in new[] { (TransmitMode.Reliable, (byte)0), (TransmitMode.Reliable, (byte)1), (TransmitMode.Volatile, (byte)2) })
                for(int i = 0; i < 30; i++)
                    using(var message = Int(i))
                        connection.SendMessage(message, mode, stream);
            // Waits only for the 60 reliable messages, since volatile ones lost on the way never
            // arrive.
            PumpUntil(() => received.Count(r => r.Mode == TransmitMode.Reliable) == 60, server, client);

            Assert.Equal(Enumerable.Range(0, 30), received.Where(r => r.Stream == 0).Select(r => r.Value));
            Assert.Equal(Enumerable.Range(0, 30), received.Where(r => r.Stream == 1).Select(r => r.Value));
            var volatiles = received.Where(r => r.Stream == 2).Select(r => r.Value).ToList();
            // Sorting and removing duplicates must leave the volatile values unchanged: no value
            // twice and none after a higher one.
            Assert.Equal(volatiles.OrderBy(v => v).Distinct(), volatiles);
            Assert.True(volatiles.Count < 30);
            Assert.True(server.AverageBytesReceivedPerSecond > 0);
        }

        [Fact]
        public void ConnectionsCloseWithAMessageDeliberatelyOrByTimeOut()
        {
            int port = FreePort();
            var a = new NetworkMessenger(AppID, 0);
            var b = new NetworkMessenger(AppID, port);
            var closedOnB = new List<(DisconnectionCause Cause, int? Value)>();
            b.ConnectionRequested += (sender, e) => e.Accept();
            // Message is null when the closing side sent none, which gives a null value.
            b.RemoteConnections.ConnectionClosed += (sender, e) => closedOnB.Add((e.Cause, e.Message?.Data.GetReader().ReadInt32()));

            RemoteConnection Connect()
            {
                using var data = MessageData.Alloc();
                var task = a.ConnectTo("127.0.0.1", data, port);
                PumpUntil(() => task.IsCompleted, a, b);
                return task.Result.Connection;
            }

            var first = Connect();
            var closedOnA = new List<DisconnectionCause>();
            first.Closed += (sender, e) => closedOnA.Add(e.Cause);
            // Closing with a message: a reports Deliberate at once, while b sees MessageSent with
            // the 42 it carried.
            using(var goodbye = Int(42))
                first.Close(goodbye);
            Assert.False(first.IsOpen);
            Assert.Equal(new[] { DisconnectionCause.Deliberate }, closedOnA);
            PumpUntil(() => closedOnB.Count == 1, a, b);
            Assert.Equal((DisconnectionCause.MessageSent, (int?)42), closedOnB[0]);

            // Closing without a message shows up on b as Deliberate with no message.
            Connect().Close();
            PumpUntil(() => closedOnB.Count == 2, a, b);
            Assert.Equal((DisconnectionCause.Deliberate, (int?)null), closedOnB[1]);

            Connect();
            // A short timeout lets b drop the now silent connection well within PumpUntil's ten
            // seconds.
            b.ConnectionTimeout = Halfling.Timing.Time.FromSeconds(0.3);
            // Shutting a down without a message is complete by the end of one SendReceiveMessages
            // call, so b learns of it only by timing out, and only b is pumped afterwards.
            var shutdown = a.ShutdownNetworking(withMessage: false);
            a.SendReceiveMessages();
            Assert.True(shutdown.IsCompleted);
            PumpUntil(() => closedOnB.Count == 3, b);
            Assert.Equal((DisconnectionCause.ConnectionFailure, (int?)null), closedOnB[2]);
            Assert.Equal(0, b.RemoteConnections.ConnectionCount);
        }

        [Fact]
        public void TypedAddressesTakeTheirOwnPortOrTheDefault_MalformedOnesThrow()
        {
            var messenger = new NetworkMessenger(AppID, new LossySocket());

            // Spaces are trimmed, and an address without a port takes the default passed in,
            // 35862.
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.1.2.3"), 35862), messenger.ParseIPEndPoint(" 10.1.2.3 ", 35862));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.1.2.3"), 4000), messenger.ParseIPEndPoint("10.1.2.3:4000", 35862));
            Assert.Equal(new IPEndPoint(IPAddress.IPv6Loopback, 35862), messenger.ParseIPEndPoint("::1", 35862));
            // An IPv6 address takes a port only inside brackets.
            Assert.Equal(new IPEndPoint(IPAddress.IPv6Loopback, 4000), messenger.ParseIPEndPoint("[::1]:4000", 35862));
            // A missing host or port, a port above 65535, a bad bracket and a name with a space
            // all throw FormatException.
            foreach(var malformed in new[] { "", ":4000", "10.1.2.3:", "10.1.2.3:70000", "[::1]4000", "[::1", "bad host" })
                Assert.Throws<FormatException>(() => messenger.ParseIPEndPoint(malformed, 35862));
        }

        private static MessageData Int(int value)
        {
            var data = MessageData.Alloc();
            data.GetWriter().Write(value);
            return data;
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free UDP port; the socket is released at once so b can
        /// bind it.
        /// </summary>
        private static int FreePort()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        /// <summary>
        /// Pumps every messenger in turn with a millisecond's sleep between rounds, and fails with
        /// 'Timed out.' if done is still false after ten seconds.
        /// </summary>
        private static void PumpUntil(Func<bool> done, params NetworkMessenger[] messengers)
        {
            var clock = Stopwatch.StartNew();
            while(!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                foreach(var messenger in messengers)
                    messenger.SendReceiveMessages();
                Thread.Sleep(1);
            }
            Assert.True(done(), "Timed out.");
        }

        /// <summary>
        /// A loopback UDP socket that loses every third datagram it sends and swaps the order of the others in pairs.
        /// </summary>
        private sealed class LossySocket : IVirtualSocket
        {
            /// <summary>
            /// Incoming packets reach handlers straight from this socket, so loss and reordering
            /// touch only what this side sends.
            /// </summary>
            private readonly NonVirtualSocket _socket;
            private MessageData _held;
            private IPEndPoint _heldDestination;
            private int _count;

            public LossySocket()
            {
                // Port 0 on loopback lets the OS choose; EndPoint reads the chosen one back.
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                EndPoint = (IPEndPoint)udp.Client.LocalEndPoint;
                _socket = new NonVirtualSocket(udp, null, true);
            }

            public IPEndPoint EndPoint { get; }

            public event PacketReceiveHandler PacketReceivedAsync
            {
                add => _socket.PacketReceivedAsync += value;
                remove => _socket.PacketReceivedAsync -= value;
            }

            public int MaxPacketSize => _socket.MaxPacketSize;

            public void SendPacket(MessageData data, IPEndPoint destination)
            {
                // Counting from zero, of each three packets the first is dropped, the second
                // copied and held, and the third sent followed by the held one, so two arrive
                // swapped.
                switch(_count++ % 3)
                {
                    case 1:
                        // The held copy takes data's first Length bytes, so it keeps the sent
                        // content whatever becomes of data later.
                        _held = MessageData.Alloc(data.GetStream().GetBuffer(), 0, data.Length);
                        _heldDestination = destination;
                        break;
                    case 2:
                        _socket.SendPacket(data, destination);
                        _socket.SendPacket(_held, _heldDestination);
                        _held.Release();
                        break;
                }
            }

            public void Close() => _socket.Close();
        }
    }
}
