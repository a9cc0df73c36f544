/*
 * Starts the lobby server as a child dotnet process on free loopback ports and drives it from
 * in-process clients. ServerProcess builds the command line, gathers standard output under a lock,
 * waits for the startup lines, and sends admin commands over a TCP attach connection; its Dispose
 * sends "shutdown" and waits for the exit. LobbyClient joins over UDP with a serialized join
 * request and, once accepted, binds its RPCs to channel 0 and hands the connection to its
 * virtual-LAN socket. The clients move messages only when PumpUntil pumps them, so each test sends
 * an RPC and then pumps until a callback list grows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Garvetix.Server;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Platforms;
using Halfling.Serialization.Binary;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Starts the lobby server (GarvetixServer, a CosmoServer on 127.0.0.1) as its own process with real command-line
    /// options, and talks to it the way the game does: NetworkMessenger.ConnectTo with a ServerJoinRequestMessage,
    /// RPCs over stream 0 of the connection, virtual-LAN frames through a VirtualLanSocket on stream 1, admin
    /// commands over the --attach TCP port.
    /// </summary>
    public class LobbyServerTests
    {
        /// <summary>
        /// One serializer writes the join request, reads the deny reason and serializes every RPC,
        /// so all payloads share one encoding.
        /// </summary>
        private static readonly BinarySerializer s_serializer = new BinarySerializer(true);

        [Fact]
        public void JoinIsDeniedForVersionBannedMachineOrAddressPasswordFullServerAndDrain()
        {
            // This machine ID is written into the ban list, so a join made with it is refused as
            // Banned while fresh random IDs pass.
            var banned = MachineID.NewRandom();
            var banlist = Path.GetTempFileName();
            // The list holds an address, the machine ID and one unparsable line; ServerProcess
            // waits for the list to load, and the bad line must show in the output, as checked
            // below.
            File.WriteAllText(banlist, "10.9.8.7\n" + banned + "\nnot a ban\n");
            try
            {
                using var server = new ServerProcess("--password", "pw", "--maxplayers", "2", "--banlist", banlist);
                using var a = new LobbyClient();
                using var b = new LobbyClient();
                // Each denied join differs from an accepted one in one field only: the version,
                // the machine or the password.
                Assert.Equal(ServerJoinDenyReason.VersionIncompatible, a.JoinDenied(server, "pw", version: "0.0.1"));
                Assert.Equal(ServerJoinDenyReason.Banned, a.JoinDenied(server, "pw", banned));
                Assert.Equal(ServerJoinDenyReason.IncorrectPassword, a.JoinDenied(server, "wrong"));
                // These two accepted joins fill both slots of --maxplayers 2, so the third client
                // is refused as ServerFull.
                Assert.Equal(ConnectionResponse.Accepted, a.Join(server, "pw").Response);
                Assert.Equal(ConnectionResponse.Accepted, b.Join(server, "pw").Response);

                using var c = new LobbyClient();
                Assert.Equal(ServerJoinDenyReason.ServerFull, c.JoinDenied(server, "pw"));
                Assert.Contains("2 players connected (max 2)", server.Command("list", "(max 2)"));
                Assert.Contains("Couldn't parse ban: not a ban", server.Output);

                File.WriteAllText(banlist, "127.0.0.1\n");
                server.Command("reload-banlist", "Successfully loaded banlist");
                Assert.Equal(ServerJoinDenyReason.Banned, c.JoinDenied(server, "pw"));

                // After drain the denial carries no reason at all (empty data), so Join is used
                // directly; JoinDenied would try to read a reason.
                server.Command("drain", "no longer be accepted");
                var drained = c.Join(server, "pw");
                Assert.Equal(ConnectionResponse.Denied, drained.Response);
                Assert.Equal(0, drained.Message.Data.Length);
            }
            finally
            {
                File.Delete(banlist);
            }
        }

        [Fact]
        public void LobbyRelaysGamesChatAndVirtualLanFramesAndClearsALeavingHost()
        {
            using var server = new ServerProcess("--password", "pw");
            using var host = new LobbyClient();
            using var viewer = new LobbyClient();
            var hostMachine = MachineID.NewRandom();
            // The host joins with a known machine ID, so the sender of the relayed chat can be
            // compared with it.
            Assert.Equal(ConnectionResponse.Accepted, host.Join(server, "pw", hostMachine).Response);
            Assert.Equal(ConnectionResponse.Accepted, viewer.Join(server, "pw").Response);

            // Whichever the server handles first, the viewer gets the game once: at once if it was published
            // before, or when it is published; after that, the viewer's subscription to chat is in place too.
            viewer.SetSubscriptions(LobbySubscriptions.Games | LobbySubscriptions.Chat);
            host.SetGameBlob(new byte[] { 1, 2, 3 }, false);
            LobbyClient.PumpUntil(() => viewer.GamesAdded.Count == 1, host, viewer);
            Assert.Equal(new byte[] { 1, 2, 3 }, viewer.GamesAdded[0].Blob);
            // The ID the server gave the host's game also gives the host's virtual-LAN address
            // through IDToIP, used for the frame and the game connection below.
            uint hostID = viewer.GamesAdded[0].ID;

            // The server names the sender by the machine it joined with, not the one in the call.
            host.SendChat("Hal", MachineID.NewRandom(), "hello");
            LobbyClient.PumpUntil(() => viewer.Chat.Count == 1, host, viewer);
            Assert.Equal(("Hal", hostMachine, "hello"), viewer.Chat[0]);

            // The frame goes to the host's virtual address on VLAN_PORT; the receiving client
            // keeps only packets whose source port is VLAN_PORT.
            viewer.SendFrame(hostID, Encoding.ASCII.GetBytes("frame"));
            LobbyClient.PumpUntil(() => host.Frames.Count == 1, host, viewer);
            Assert.Equal("frame", Encoding.ASCII.GetString(host.Frames[0].Data));
            Assert.Equal(0, host.Frames[0].From.Port);

            // A game connection to the listed game goes through the relay, messages of the ideal length too.
            host.Messenger.ConnectionRequested += (sender, e) => e.Accept();
            using(var request = MessageData.Alloc())
            {
                // The request payload is empty; the task completes only while both clients are
                // pumped.
                var joining = viewer.Messenger.ConnectTo(new IPEndPoint(VirtualLanSocket.IDToIP(hostID), VirtualLanSocket.VLAN_PORT), request);
                LobbyClient.PumpUntil(() => joining.IsCompleted, host, viewer);
                var received = new List<int>();
                // Subscribed once the connection exists; it counts only messages from the
                // virtual-LAN port, which are the ones that came through the relay.
                host.Messenger.Multicaster.MessageReceived += (sender, e) =>
                {
                    if(e.Message.SenderIPEP.Port == VirtualLanSocket.VLAN_PORT)
                        received.Add(e.Message.Data.Length);
                };
                // A reliable message exactly the ideal length must reach the host whole; the
                // assertion below compares its length.
                int length = joining.Result.Connection.GetIdealMessageLength(TransmitMode.Reliable);
                using(var message = MessageData.Alloc(new byte[length], 0, length))
                    joining.Result.Connection.SendMessage(message);
                LobbyClient.PumpUntil(() => received.Count == 1, host, viewer);
                Assert.Equal(length, received[0]);
            }

            // Closing the host's lobby connection makes the server withdraw its game, which the
            // viewer sees as RemoveGameBlobRpc with hostID.
            host.Connection.Close();
            LobbyClient.PumpUntil(() => viewer.GamesRemoved.Contains(hostID), host, viewer);
            // The stats reply is read up to its average outgoing rate line; with the host gone,
            // one player remains.
            Assert.Contains("1 players connected", server.Command("stats", "bytes/sec out (average)"));
        }

        /// <summary>
        /// Only construction and disposal: construction waits for the startup lines, and Dispose
        /// sends shutdown and asserts an exit within five seconds.
        /// </summary>
        [Fact]
        public void ShutdownFromAnAttacher_EndsAServerThatReadsItsConsole()
        {
            // Its standard input stays open and empty, so the server waits in ReadLine; Dispose asserts that it exits.
            using var server = new ServerProcess(false, "--password", "pw");
        }

        /// <summary>
        /// A lobby client built as the game builds its own (ServerLobbyProvider, VirtualLanSocket).
        /// </summary>
        private sealed class LobbyClient : IDisposable
        {
            /// <summary>
            /// Built on _vlan, so lobby traffic and the packets of SendFrame share one UDP socket.
            /// </summary>
            public readonly NetworkMessenger Messenger;
            private readonly VirtualLanSocket _vlan;

            /// <summary>
            /// Set only by an accepted Join.
            /// </summary>
            public RemoteConnection Connection;
            /// <summary>
            /// These lists are filled by the RPC handlers and the packet handler while the client
            /// is pumped.
            /// </summary>
            public readonly List<(uint ID, byte[] Blob)> GamesAdded = new List<(uint, byte[])>();
            public readonly List<uint> GamesRemoved = new List<uint>();
            public readonly List<(string Name, MachineID Machine, string Text)> Chat = new List<(string, MachineID, string)>();
            public readonly List<(byte[] Data, IPEndPoint From)> Frames = new List<(byte[], IPEndPoint)>();

            /// <summary>
            /// The reflector fills these invokers in an accepted Join, each by the name of its
            /// [Rpc] method; until then they are unset, so the senders below need a Join first.
            /// </summary>
            [RpcInvoker("SetSubscriptionsRpc")] private RpcActionInvoker<LobbySubscriptions> _setSubscriptionsRpc;
            [RpcInvoker("SetGameBlobRpc")] private RpcActionInvoker<byte[], bool> _setGameBlobRpc;
            [RpcInvoker("SendChatRpc")] private RpcActionInvoker<string, MachineID, string> _sendChatRpc;

            public LobbyClient()
            {
                // Binding to port 0 on loopback lets the system choose a port, so several clients
                // can run side by side.
                _vlan = new VirtualLanSocket(new NonVirtualSocket(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)), null, true));
                _vlan.PacketReceivedAsync += (data, from) =>
                {
                    if(from.Port == VirtualLanSocket.VLAN_PORT)
                        Frames.Add((data.GetStream().ToArray(), from));
                };
                Messenger = new NetworkMessenger(ServerApp.AppID, _vlan);
            }

            public ConnectionResult Join(ServerProcess server, string password, MachineID? machine = null, string version = null)
            {
                // With no machine given, each call uses a fresh random ID; a null version keeps
                // the request's default.
                var request = new ServerJoinRequestMessage(password, machine ?? MachineID.NewRandom());
                request.GameVersion = version ?? request.GameVersion;
                using var data = MessageData.Alloc();
                s_serializer.Write(data.GetWriter(), request);
                // ConnectTo is asynchronous, and its task completes only while this client's
                // messages are pumped.
                var task = Messenger.ConnectTo("127.0.0.1", data, server.Port);
                PumpUntil(() => task.IsCompleted, this);

                var result = task.Result;
                if(result.Response == ConnectionResponse.Accepted)
                {
                    Connection = result.Connection;
                    // With the lobby connection set on the virtual-LAN socket, its packets travel
                    // over that connection.
                    _vlan.VLanConnection = Connection;
                    var splitter = new ChannelStreamIndexSplitter(Connection) { ThrowIfChannelNotOpen = false };
                    // Channel 0 carries the RPCs; the reflector binds this object's [Rpc] methods
                    // and invoker fields to it.
                    new RpcReflector(Messenger, splitter.OpenChannel(0), s_serializer, false).RegisterRpcsFor(this);
                }
                return result;
            }

            public ServerJoinDenyReason JoinDenied(ServerProcess server, string password, MachineID? machine = null, string version = null)
            {
                var result = Join(server, password, machine, version);
                Assert.Equal(ConnectionResponse.Denied, result.Response);
                // On a denial the reason is the serialized payload of the response message.
                return s_serializer.Read<ServerJoinDenyReason>(result.Message.Data.GetReader());
            }

            public void SetSubscriptions(LobbySubscriptions subscriptions) => _setSubscriptionsRpc(subscriptions);

            public void SetGameBlob(byte[] blob, bool allowP2P) => _setGameBlobRpc(blob, allowP2P);

            public void SendChat(string name, MachineID machine, string text) => _sendChatRpc(name, machine, text);

            /// <summary>
            /// The packet is addressed to the destination's virtual IP on VLAN_PORT.
            /// </summary>
            public void SendFrame(uint destinationID, byte[] payload)
            {
                using var data = MessageData.Alloc(payload, 0, payload.Length);
                _vlan.SendPacket(data, new IPEndPoint(VirtualLanSocket.IDToIP(destinationID), VirtualLanSocket.VLAN_PORT));
            }

            /// <summary>
            /// These three have empty bodies, because they are only called on the server through
            /// the invokers; the three after them are called by the server and record what arrives.
            /// </summary>
            [Rpc] private void SetSubscriptionsRpc(LobbySubscriptions subscriptions) { }
            [Rpc] private void SetGameBlobRpc(byte[] blob, bool allowP2P) { }
            [Rpc] private void SendChatRpc(string playerName, MachineID machineID, string text) { }
            [Rpc] private void AddGameBlobRpc(uint id, byte[] blob, IPEndPoint[] p2pEndPoints) => GamesAdded.Add((id, blob));
            [Rpc] private void RemoveGameBlobRpc(uint id) => GamesRemoved.Add(id);
            [Rpc] private void ReceiveChatRpc(string playerName, MachineID machineID, string text) => Chat.Add((playerName, machineID, text));

            /// <summary>
            /// Runs the clients' messengers until <paramref name="done"/> holds, for at most five seconds.
            /// </summary>
            public static void PumpUntil(Func<bool> done, params LobbyClient[] clients)
            {
                // Each pass pumps every given client once and sleeps 1 ms; done is checked again
                // after the loop, so a timeout fails with a message instead of returning.
                var clock = Stopwatch.StartNew();
                while(!done() && clock.Elapsed < TimeSpan.FromSeconds(5))
                {
                    foreach(var client in clients)
                        client.Messenger.SendReceiveMessages();
                    Thread.Sleep(1);
                }
                Assert.True(done(), "Timed out waiting for the lobby server.");
            }

            public void Dispose()
            {
                // One more pump after the shutdown lets the disconnect go out.
                Messenger.ShutdownNetworking(false);
                Messenger.SendReceiveMessages();
            }
        }

        /// <summary>
        /// The server program, started with the given options on free ports and stopped by an attached "shutdown".
        /// </summary>
        internal sealed class ServerProcess : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            private readonly int _attachPort;

            public ServerProcess(params string[] options) : this(true, options)
            {
            }

            public ServerProcess(bool noStdin, params string[] options)
            {
                // The game port is a free UDP port, and the attach port a free TCP one.
                Port = FreePort(SocketType.Dgram, ProtocolType.Udp);
                _attachPort = FreePort(SocketType.Stream, ProtocolType.Tcp);
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = !noStdin, UseShellExecute = false };
                // The server DLL comes from the test output folder. When noStdin is false,
                // "--nostdin" is dropped and standard input is redirected, so the server reads its
                // console. The test's own options go last.
                foreach(var argument in new[] { Path.Combine(AppContext.BaseDirectory, "GarvetixServer.dll"), "--port", Port.ToString(), "--nostdin", "--log-verbose", "--attachable", "--attachport", _attachPort.ToString() }.Where(a => noStdin || a != "--nostdin").Concat(options))
                    start.ArgumentList.Add(argument);
                _process = Process.Start(start);
                // Process output events arrive on another thread, so the lock guards the builder
                // against Output.
                _process.OutputDataReceived += (sender, e) => { lock(_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
                // Startup is complete once both lines appear; with a ban list, its load message is
                // awaited too, so later joins don't race the load.
                WaitFor(() => Output.Contains("Listening for attachers") && Output.Contains("Max players in server")
                    && (!options.Contains("--banlist") || Output.Contains("Successfully loaded banlist")));
            }

            public int Port { get; }

            public string Output
            {
                get { lock(_output) return _output.ToString(); }
            }

            /// <summary>
            /// Sends an admin command over the attach port and returns what the server wrote back up to
            /// <paramref name="until"/>.
            /// </summary>
            public string Command(string command, string until)
            {
                // The server takes one attacher at a time and listens again only after the last one left.
                using var client = new TcpClient();
                // The connect is retried every 20 ms; after five seconds the filter no longer
                // matches and the SocketException escapes.
                var clock = Stopwatch.StartNew();
                while(true)
                {
                    try
                    {
                        client.Connect(IPAddress.Loopback, _attachPort);
                        break;
                    }
                    catch(SocketException) when(clock.Elapsed < TimeSpan.FromSeconds(5))
                    {
                        Thread.Sleep(20);
                    }
                }
                var stream = client.GetStream();
                // A five-second read timeout makes a missing reply throw instead of hanging.
                stream.ReadTimeout = 5000;
                var writer = new StreamWriter(stream) { AutoFlush = true };
                writer.WriteLine(command);
                var reader = new StreamReader(stream);
                var reply = new StringBuilder();
                // Whole lines are read until the reply holds until; if the stream ends first, the
                // exception carries what was read.
                while(!reply.ToString().Contains(until))
                    reply.AppendLine(reader.ReadLine() ?? throw new EndOfStreamException(reply.ToString()));
                return reply.ToString();
            }

            /// <summary>
            /// The shutdown goes through the attach port like any command.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    Command("shutdown", "Goodbye!");
                    Assert.True(_process.WaitForExit(5000), "The server did not exit after shutdown.");
                }
                finally
                {
                    // Runs even when the shutdown or the assertion failed, so no server process is
                    // left running.
                    if(!_process.HasExited)
                        _process.Kill();
                    _process.Dispose();
                }
            }

            private void WaitFor(Func<bool> done)
            {
                var clock = Stopwatch.StartNew();
                // Stops waiting early if the process has exited; the assertion then shows its
                // output.
                while(!done() && !_process.HasExited && clock.Elapsed < TimeSpan.FromSeconds(10))
                    Thread.Sleep(10);
                Assert.True(done(), "The server did not start:\n" + Output);
            }

            /// <summary>
            /// The system picks the port on bind, and the socket is closed on return, so the port
            /// is only free until someone else binds it.
            /// </summary>
            private static int FreePort(SocketType socketType, ProtocolType protocol)
            {
                using var socket = new Socket(AddressFamily.InterNetwork, socketType, protocol);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }
    }
}
