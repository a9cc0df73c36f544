using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garvetix;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Server;
using Garvetix.Ships;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Two game processes play one game, each the game booted by this test assembly started as a program (see
    /// <see cref="Player"/>), with a player folder and a port of its own, playing through the game's buttons: one
    /// hosts, the other joins (a wrong password first). They find each other on the LAN broadcast port, or through
    /// the lobby server process. Each writes what it sees ("PLAYER ..." lines) for the test to compare.
    /// </summary>
    public class MultiplayerGameTests
    {
        [Fact]
        public void LanGame_IsListedJoinedWithItsPasswordStartedAndRunInLockstep()
        {
            Play(null);
        }

        [Fact]
        public void OnlineGame_IsListedByTheLobbyServerJoinedThroughItsRelayStartedAndRunInLockstep()
        {
            using var server = new LobbyServerTests.ServerProcess("--password", "lobbypw");
            Play(server.Port);
            Assert.Contains("[GameBlobSet]", server.Output);
        }

        private static void Play(int? serverPort)
        {
            using var host = new PlayerProcess("host", serverPort);
            host.WaitFor("hosting");
            using var peer = new PlayerProcess("join", serverPort);
            // The reason, as the game's strings word it with the game's version.
            Assert.Matches(@"^denied Incorrect Password: [\d.]+ [\d.]+$", peer.WaitFor("denied"));
            Assert.Equal("players 2", host.WaitFor("players"));
            // The setup screen's chat: the line sent shows on both, the sender's own too.
            Assert.EndsWith("hello", peer.WaitFor("own chat"));
            Assert.Equal(peer.WaitFor("own chat").Substring(4), host.WaitFor("chat"));
            // Through the lobby server, the peer is at an address of the server's virtual LAN.
            Assert.Equal("relay " + (serverPort != null), host.WaitFor("relay"));
            // Lockstep: both games pass the same input ticks, on the same mode and with the same ships, one each.
            var tick = host.WaitFor("tick 30 ");
            Assert.Equal(2, tick.Split(' ')[3].Split(',').Length);
            Assert.Equal(tick, peer.WaitFor("tick 30 "));
        }

        /// <summary>
        /// A player's process, on a free port and with a player folder of its own, that hosts or joins a LAN game
        /// or one of the lobby server on <c>serverPort</c>.
        /// </summary>
        private sealed class PlayerProcess : IDisposable
        {
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();
            private readonly string _dataHome = Directory.CreateTempSubdirectory("garvetix-player-").FullName;

            public PlayerProcess(string role, int? serverPort)
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
                foreach(var argument in new[] { typeof(Player).Assembly.Location, "player", _dataHome, role, serverPort?.ToString() ?? "lan",
                    "--port", ((IPEndPoint)socket.LocalEndPoint).Port.ToString(), "--broadcast-port", MPConfig.DefaultLanBroadcastPort.ToString() })
                    start.ArgumentList.Add(argument);
                socket.Close();
                _process = Process.Start(start);
                _process.OutputDataReceived += (sender, e) => { lock(_lines) _lines.Add(e.Data); };
                _process.ErrorDataReceived += (sender, e) => { lock(_lines) _lines.Add(e.Data); };
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            /// <summary>
            /// Waits for the player to write a line starting with <paramref name="prefix"/>.
            /// </summary>
            public string WaitFor(string prefix)
            {
                var clock = Stopwatch.StartNew();
                while(true)
                {
                    lock(_lines)
                    {
                        var line = _lines.FirstOrDefault(l => l != null && l.StartsWith("PLAYER " + prefix));
                        if(line != null)
                            return line.Substring(7);
                        Assert.False(_process.HasExited || clock.Elapsed > Timeout, $"No \"{prefix}\" from the player:\n" + string.Join("\n", _lines));
                    }
                    Thread.Sleep(10);
                }
            }

            public void Dispose()
            {
                _process.StandardInput.Close();
                if(!_process.WaitForExit(20000))
                    _process.Kill();
                _process.Dispose();
                // The player deletes its folder as it ends, unless it failed.
                if(Directory.Exists(_dataHome))
                    Directory.Delete(_dataHome, true);
            }
        }
    }

    /// <summary>
    /// A player of <see cref="MultiplayerGameTests"/>: this test assembly started as a program ("player", its player
    /// folder, "host" or "join", "lan" or the lobby server's port, then the game's options). It boots the game and
    /// plays through its buttons: the host opens the lobby, hosts an Elimination game with a password and starts it
    /// once the other player is ready; the other joins the listed game (first with a wrong password), says hello in
    /// the chat and gets ready. Each brings a ship of the game's library. Once the game runs, each writes every input
    /// tick its game passes, until its standard input closes.
    /// </summary>
    internal static class Player
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        public static int Main(string[] args)
        {
            if(args.Length < 4 || args[0] != "player")
                return 1;
            bool stop = false;
            new Thread(() => { while(Console.ReadLine() != null) { } stop = true; }) { IsBackground = true }.Start();
            var prevDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", args[1]);
            try
            {
                var gameApp = Bootstrap.Start(args);
                SynchronizationContext.SetSynchronizationContext(App.Director.SynchronizationContext);
                Click(RunUntilTop<TitleScreen>(), "TitleScreen/Multiplayer");
                if(args[3] == "lan")
                {
                    Click(RunUntilTop<LobbyScreen>(), "LobbyScreen/LAN");
                }
                else
                {
                    // Without the direct addresses the server would list, games are reached through its relay.
                    Settings.AllowP2PConnections = false;
                    AddServer(int.Parse(args[3]));
                }

                GameRoot game;
                if(args[2] == "host")
                {
                    Click(RunUntilTop<LobbyScreen>(), "LobbyScreen/HostGame");
                    var setup = RunUntilTop<GameSetupScreen>();
                    Find<TextEditField>(setup, f => f.FieldStyle == TextEditField.Style.SingleLinePassword).Text = "pw";
                    Find<DropList<ListItem>>(setup, d => d.ListBox.Children.Any(i => "Elimination".Equals(i.UserData)))
                        .ListBox.Children.First(i => "Elimination".Equals(i.UserData)).IsSelected = true;
                    Console.WriteLine("PLAYER hosting");
                    RunUntil(() => setup.Players.Count() == 2 && setup.ChatMessages.Count > 0);
                    Console.WriteLine("PLAYER players " + setup.Players.Count());
                    Console.WriteLine("PLAYER chat " + setup.ChatMessages.Last().Text);
                    AddShip(setup);
                    Click(setup, "NewGame/StartNewGame");
                    game = RunUntilTop<GameRoot>();
                    Console.WriteLine("PLAYER relay " + GameApp.Messenger.RemoteConnections.Any(c => c.TargetEndPoint.Port == VirtualLanSocket.VLAN_PORT));
                }
                else
                {
                    Join("wrong");
                    var denial = RunUntilTop<OneButtonDialog>();
                    RunUntil(() => denial.MessageLabel.Text != Strings.GetText("LobbyScreen/Joining"));
                    Console.WriteLine("PLAYER denied " + denial.MessageLabel.Text);
                    denial.Button.ClickController.Click();
                    Join("pw");
                    var setup = RunUntilTop<GameSetupScreen>();
                    RunUntil(() => setup.ModeConfigGui != null && setup.Players.Count() == 2);
                    Find<ChatBox>(setup, c => true).GetChainedWidgets(true).OfType<TextEditField>().Single().Text = "hello";
                    Click(setup, "Chat/Send");
                    Console.WriteLine("PLAYER own chat " + setup.ChatMessages.Last().Text);
                    AddShip(setup);
                    var ready = Find<ToggleButton>(setup, b => b.TextProvider is KeyString { Key: "GameSetupScreen/Ready" });
                    RunUntil(() => ready.SelfInputActive);
                    ready.ClickController.Click();
                    game = RunUntilTop<GameRoot>();
                }

                var netManager = (BaseMPManager)game.NetManager;
                for(int written = 0; !stop && App.Director.PeekState() == game; App.Director.RunFrame())
                {
                    for(; written < netManager.NetworkInputTick; written++)
                        Console.WriteLine($"PLAYER tick {written + 1} {game.Mode.GetType().Name} "
                            + string.Join(",", game.Sim.Ships.Select(s => s.Metadata.ShipName).OrderBy(n => n)));
                }
                Bootstrap.Shutdown(gameApp);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", prevDataHome);
                Directory.Delete(args[1], true);
            }
            return 0;
        }

        /// <summary>
        /// Adds the lobby server on <paramref name="port"/> through the online lobby's "+", which connects to it.
        /// </summary>
        private static void AddServer(int port)
        {
            Click(RunUntilTop<LobbyScreen>(), null, b => b.Text == "+");
            var dialog = RunUntilTop<CustomServerDialog>();
            var fields = dialog.RootWidget.GetChainedWidgets(true).OfType<TextEditField>().ToList();
            fields[0].Text = "local";
            fields[1].Text = "127.0.0.1";
            fields[2].Text = port.ToString();
            fields[3].Text = "lobbypw";
            Click(dialog, "Misc/Okay");
        }

        /// <summary>
        /// Adds a ship to the local player's slots: the first ship of the game's built-in library it can afford.
        /// </summary>
        private static void AddShip(GameSetupScreen setup)
        {
            Click(setup, "GameSetupScreen/AddShip");
            var dialog = RunUntilTop<ShipLibraryDialog>();
            Find<DropList<ShipFolderItem>>(dialog, d => true).ListBox.Children.First(f => f.LibraryParams == ShipLibrary.BuiltIn).IsSelected = true;
            ImageListItem ship = null;
            // A ship's item takes input once its icon and cost are read and the funds cover it.
            RunUntil(() => (ship = dialog.RootWidget.GetChainedWidgets(true).OfType<ImageListItem>()
                .FirstOrDefault(i => i.ImageSprite.Texture != null && i.SelfInputActive)) != null);
            ship.IsSelected = true;
            Click(dialog, "ShipLibrary/Okay/Buy");
            RunUntil(() => App.Director.PeekState() == setup && setup.LocalPlayer?.ShipCount == 1);
        }

        /// <summary>
        /// Picks the game the lobby lists and joins it, giving <paramref name="password"/> when asked.
        /// </summary>
        private static void Join(string password)
        {
            var lobby = RunUntilTop<LobbyScreen>();
            ListItem game = null;
            RunUntil(() => (game = lobby.RootWidget.GetChainedWidgets(true).OfType<ListItem>().FirstOrDefault(i => i.UserData is LobbyGameInfo)) != null);
            game.IsSelected = true;
            Click(lobby, "LobbyScreen/JoinGame");
            var dialog = RunUntilTop<TwoButtonTextEntryDialog>();
            dialog.TextEditField.Text = password;
            dialog.Option1Button.ClickController.Click();
        }

        private static T RunUntilTop<T>() where T : AppState
        {
            RunUntil(() => App.Director.PeekState() is T);
            return (T)App.Director.PeekState();
        }

        private static void RunUntil(Func<bool> done)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while(!done())
            {
                if(DateTime.UtcNow > deadline)
                    throw new TimeoutException($"Timed out; the top state is {App.Director.PeekState()?.GetType().Name}.");
                App.Director.RunFrame();
            }
        }

        private static T Find<T>(AppState state, Func<T, bool> match) where T : Widget =>
            ((GuiRoot)state).RootWidget.GetChainedWidgets(true).OfType<T>().First(match);

        /// <summary>
        /// Clicks the button labelled with the string <paramref name="textKey"/> (or the one <paramref name="match"/>
        /// picks) once the state shows it taking input, then runs a frame.
        /// </summary>
        private static void Click(AppState state, string textKey, Func<Button, bool> match = null)
        {
            Button button = null;
            RunUntil(() => (button = ((GuiRoot)state).RootWidget.GetChainedWidgets(true).OfType<Button>().Where(b => b.IsActive && b.IsInputActive)
                .FirstOrDefault(match ?? (b => b.TextProvider is KeyString key && key.Key == textKey))) != null);
            button.ClickController.Click();
            App.Director.RunFrame();
        }
    }
}
