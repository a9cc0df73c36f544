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
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Pvp;
using Garvetix.Modes.Pvp.Pointmatch;
using Garvetix.Multiplayer;
using Garvetix.Server;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Application;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Tests.Game;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// Two or three game processes play one game, each the game booted by this test assembly started as a program
    /// (see <see cref="Player"/>), with a player folder and a port of its own, playing through the game's buttons:
    /// one hosts, the others join (a wrong password first). They find each other on the LAN broadcast port, or through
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
        public void LanGame_GoneOutOfSync_IsResyncedFromTheHostAndRunsOnInLockstep()
        {
            using var host = new PlayerProcess("host3", null);
            host.WaitFor("hosting");
            // This player drops a ship on its machine alone: its next hash differs from the host's.
            using var peer = new PlayerProcess("desync", null);
            // The third stays in sync, and is resynced with the others.
            using var third = new PlayerProcess("join", null);
            var tick = host.WaitFor("resynced tick 30 ");
            Assert.Equal(3, tick.Split(' ')[4].Split(',').Length);
            Assert.Equal(tick, peer.WaitFor("resynced tick 30 "));
            Assert.Equal(tick, third.WaitFor("resynced tick 30 "));
            // Each plays on as the player it was, not as the host whose game it got.
            Assert.NotEqual(host.WaitFor("index"), peer.WaitFor("index"));
            Assert.Equal("resynced " + peer.WaitFor("index"), peer.WaitFor("resynced index"));
        }

        [Fact]
        public void LanCareerGame_EachPlayerCommandsItsOwnShipOnly_InLockstep()
        {
            using var host = new PlayerProcess("host-career", null);
            host.WaitFor("hosting");
            using var peer = new PlayerProcess("join-career", null);
            // Each plays as its own ship's player, and turns every ship (the host left, the joiner right): only
            // its own turns, alike on both machines.
            string hostIndex = host.WaitFor("index ").Substring(6), peerIndex = peer.WaitFor("index ").Substring(6);
            Assert.NotEqual(hostIndex, peerIndex);
            var tick = host.WaitFor("tick 30 ");
            Assert.Contains($"@{hostIndex}:Left", tick);
            Assert.Contains($"@{peerIndex}:Right", tick);
            Assert.Equal(tick, peer.WaitFor("tick 30 "));
            // Each ship has only its own player's roof colour, and lost one crew member, not two.
            Assert.Contains($"@{hostIndex}:Left::Red:1", tick);
            Assert.Contains($"@{peerIndex}:Right::Blue:1", tick);
        }

        [Fact]
        public void LanEliminationGame_OnePlayersShipsSelfDestructed_EndsOnBothMachinesAtOnce_TheOtherTeamWinning()
        {
            using var host = new PlayerProcess("host-end", null);
            host.WaitFor("hosting");
            using var peer = new PlayerProcess("join-end", null);
            // The joiner self-destructs its ship through the ship menu: the battle ends at the same tick on both
            // machines, the host's team (named after its one player) the winner on both.
            var ended = host.WaitFor("ended ");
            Assert.EndsWith(" host-end Wins", ended);
            Assert.Equal(ended, peer.WaitFor("ended "));
        }

        [Fact]
        public void LanArenaGame_HostsHitsScoreAFewPoints_HostsTeamWinsAtTheGoalOnBothMachines_AShipOutsideThePerimeterLosesHealth()
        {
            using var host = new PlayerProcess("host-arena-end", null);
            host.WaitFor("hosting");
            using var peer = new PlayerProcess("join-arena-end", null);
            // The host chose a goal of 3 on the setup screen. The joiner flies its ship out past the perimeter, where
            // it loses health; then the host's ship attacks it, until the host's team reaches the goal.
            Assert.Equal("outside lost health", host.WaitFor("outside"));
            var ended = host.WaitFor("ended ");
            Assert.EndsWith(" host-arena-end Wins", ended);
            Assert.Equal(ended, peer.WaitFor("ended "));
            // A few points a hit (the joiner's ship is worth 61), not the endless worth of ValuePerPoint 0.
            Assert.InRange(int.Parse(host.WaitFor("points ").Substring(7)), 3, 61);
        }

        [Fact]
        public void LanArenaGame_RespawnButton_Confirmed_GivesTheJoinerANewShip()
        {
            using var host = new PlayerProcess("host-arena-end", null);
            host.WaitFor("hosting");
            using var peer = new PlayerProcess("join-arena-respawn", null);
            Assert.Equal("respawned", peer.WaitFor("respawned"));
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
            // Lockstep: both games pass the same input ticks, on the same mode and with the same ships, one each,
            // the joiner's turned by its input and ordered to move by its right click.
            var tick = host.WaitFor("tick 30 ");
            Assert.Equal(2, tick.Split(' ')[3].Split(',').Length);
            Assert.Contains(":Right:MoveCommand", tick);
            Assert.Equal(tick, peer.WaitFor("tick 30 "));
        }

        /// <summary>
        /// A player's process, on a free port (and with a player folder of its own, <see cref="BootedGame"/>), that
        /// hosts or joins a LAN game or one of the lobby server on <c>serverPort</c>.
        /// </summary>
        private sealed class PlayerProcess : IDisposable
        {
            private readonly Process _process;
            private readonly List<string> _lines = new List<string>();

            public PlayerProcess(string role, int? serverPort)
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
                foreach(var argument in new[] { typeof(Player).Assembly.Location, "player", role, serverPort?.ToString() ?? "lan",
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
                        Assert.False(_process.HasExited || clock.Elapsed > BootedGame.Timeout, $"No \"{prefix}\" from the player:\n" + string.Join("\n", _lines));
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
            }
        }
    }

    /// <summary>
    /// A player of <see cref="MultiplayerGameTests"/>: this test assembly started as a program ("player", "host",
    /// "host3", "host-career", "host-end", "host-arena-end", "join", "join-career", "join-end", "join-arena-end", "join-arena-respawn" or "desync", "lan" or the lobby server's port, then the game's options). It boots the game (<see cref="BootedGame"/>)
    /// and plays through its buttons: the host opens the lobby, hosts an Elimination (or Career, or Arena with a goal of 3 points) game with a password and starts
    /// it once the other player ("host3": the two others) is ready; the other joins the listed game (first with a wrong password), says hello
    /// in the chat and gets ready. Each brings a ship of the game's library. Once the game runs, each writes every
    /// input tick its game passes (anew, as "resynced", once a resync replaced the game), until its standard input
    /// closes; the "desync" player, a joiner, drops a ship at tick 20 on its own machine; the "join-end" player
    /// self-destructs its ships through the ship menu at tick 10, and each "-end" player writes the sim tick and the
    /// victory label its game ends the battle with; the "join-arena-end" player orders its ship out past the perimeter
    /// at tick 10, the "host-arena-end" player, once that ship has lost health there, orders its own to attack it, and
    /// each Arena player writes its points as the battle ends. Started with "crash", the
    /// assembly runs <see cref="TitleScreenTests.Crash"/> instead, with "freeze" <see cref="StartedPartsTests.Freeze"/>, with "servers"
    /// <see cref="StartedPartsTests.OfficialServers"/>.
    /// </summary>
    internal static class Player
    {
        public static int Main(string[] args)
        {
            if(args.Length == 3 && args[0] == "crash")
                return TitleScreenTests.Crash(args[1], bool.Parse(args[2]));
            if(args.Length == 1 && args[0] == "freeze")
                return StartedPartsTests.Freeze();
            if(args.Length == 2 && args[0] == "servers")
                return StartedPartsTests.OfficialServers(args[1]);
            // The freeze log's helper, which the game's main starts (see StartedPartsTests.Freeze).
            if(args.Length > 0 && args[0] == "--freezelog")
            {
                Bootstrap.RunApp(args);
                return 0;
            }
            if(args.Length < 3 || args[0] != "player")
                return 1;
            bool stop = false;
            new Thread(() => { while(Console.ReadLine() != null) { } stop = true; }) { IsBackground = true }.Start();
            using var booted = BootedGame.Start(args);
            // Each player goes by its role's name, which the lobby's name field shows.
            Settings.PlayerName = args[1];
            Click(App.Director.PeekState(), "TitleScreen/Multiplayer");
            if(args[2] == "lan")
            {
                Click(BootedGame.RunFramesUntilTop<LobbyScreen>(), "LobbyScreen/LAN");
            }
            else
            {
                // Without the direct addresses the server would list, games are reached through its relay.
                Settings.AllowP2PConnections = false;
                AddServer(int.Parse(args[2]));
            }

            GameRoot game;
            bool career = args[1].EndsWith("career"), arena = args[1].Contains("arena");
            if(args[1].StartsWith("host"))
            {
                Click(BootedGame.RunFramesUntilTop<LobbyScreen>(), "LobbyScreen/HostGame");
                var setup = BootedGame.RunFramesUntilTop<GameSetupScreen>();
                Find<TextEditField>(setup, f => f.FieldStyle == TextEditField.Style.SingleLinePassword).Text = "pw";
                string mode = career ? "Career" : arena ? "Arena" : "Elimination";
                Find<DropList<ListItem>>(setup, d => d.ListBox.Children.Any(i => mode.Equals(i.UserData)))
                    .ListBox.Children.First(i => mode.Equals(i.UserData)).IsSelected = true;
                // The Arena host types a goal of 3 points into the Goal Points box.
                if(arena)
                {
                    TextEditField goal = null;
                    BootedGame.RunFramesUntil(() => (goal = setup.RootWidget.GetChainedWidgets(true).OfType<SimpleBox>().FirstOrDefault(b => b.Children.OfType<Label>()
                        .Any(l => l.TextProvider is KeyString { Key: "ArenaModeConfig/GoalPoints" }))?.Children.OfType<TextEditField>().Single()) != null, "the goal box");
                    BootedGame.Click(goal);
                    BootedGame.Input.Type(new string('\b', 4) + new string(WidgetTextEditController.DeleteChar, 4) + "3");
                }
                Console.WriteLine("PLAYER hosting");
                int players = args[1] == "host3" ? 3 : 2;
                BootedGame.RunFramesUntil(() => setup.Players.Count() == players && setup.ChatMessages.Count >= players - 1, "the other players");
                Console.WriteLine("PLAYER players " + setup.Players.Count());
                Console.WriteLine("PLAYER chat " + setup.ChatMessages.Last().Text);
                AddShip(setup);
                Click(setup, "NewGame/StartNewGame");
                game = BootedGame.RunFramesUntilTop<GameRoot>();
                Console.WriteLine("PLAYER relay " + GameApp.Messenger.RemoteConnections.Any(c => c.TargetEndPoint.Port == VirtualLanSocket.VLAN_PORT));
            }
            else
            {
                Join("wrong");
                var denial = BootedGame.RunFramesUntilTop<OneButtonDialog>();
                BootedGame.RunFramesUntil(() => denial.MessageLabel.Text != Strings.GetText("LobbyScreen/Joining"), "the host's answer");
                Console.WriteLine("PLAYER denied " + denial.MessageLabel.Text);
                BootedGame.Click(denial.Button);
                Join("pw");
                var setup = BootedGame.RunFramesUntilTop<GameSetupScreen>();
                BootedGame.RunFramesUntil(() => setup.ModeConfigGui != null && setup.Players.Count() >= 2, "the game's state");
                Find<ChatBox>(setup, c => true).GetChainedWidgets(true).OfType<TextEditField>().Single().Text = "hello";
                Click(setup, "Chat/Send");
                Console.WriteLine("PLAYER own chat " + setup.ChatMessages.Last().Text);
                AddShip(setup);
                Click(setup, "GameSetupScreen/Ready");
                game = BootedGame.RunFramesUntilTop<GameRoot>();
            }

            bool desync = args[1] == "desync", resynced = false, turned = false, ended = false;
            int refitted = 0;
            Console.WriteLine("PLAYER index " + game.LocalPlayerIndex);
            for(int written = 0; !stop; App.Director.RunFrame())
            {
                // A resync replaces the game with the one the host sent, whose input ticks count anew.
                if(App.Director.PeekState() is GameRoot top && top != game && ((BaseMPManager)game.NetManager).IsEnded)
                {
                    (game, written, resynced) = (top, 0, true);
                    Console.WriteLine("PLAYER resynced index " + game.LocalPlayerIndex);
                }
                if(App.Director.PeekState() != game)
                    break;
                var ships = string.Join(",", game.Sim.Ships.Select(s => s.Metadata.ShipName + "@" + s.Metadata.PlayerIndex + ":" + s.Metadata.FlightDirection.Confirmed + ":" + s.Commands.CurConfirmedCommand?.GetType().Name
                    + (career ? $":{(s.Metadata.RoofBaseColor == Color.Red ? "Red" : s.Metadata.RoofBaseColor == Color.Blue ? "Blue" : "")}:{s.Crew.Assigned.Count}" : "")).OrderBy(n => n));
                for(; written < ((BaseMPManager)game.NetManager).NetworkInputTick; written++)
                    Console.WriteLine($"PLAYER {(resynced ? "resynced " : "")}tick {written + 1} {game.Mode.GetType().Name} {ships}");
                // A joiner's input naming its ship reaches every machine as that ship. In a Career game each player
                // names every ship, the host to turn left, the joiner right.
                if((args[1] == "join" || career) && written == 10 && !turned)
                {
                    foreach(var ship in game.Sim.Ships.Where(s => career || s.Metadata.PlayerIndex == game.LocalPlayerIndex))
                        game.NetManager.EnqueueInput(new Garvetix.Game.Multiplayer.MPInputs.MPSetFlightDirectionInput(ship, args[1] == "host-career" ? ShipFlightDirection.Left : ShipFlightDirection.Right));
                    turned = true;
                    // The joiner also orders its ship beside it.
                    if(args[1] == "join")
                        Order(game, own => own.WorldCenter + new Vector2(0, own.Parts.BoundingRadius + 10));
                }
                // Then each paints the roof of each player's ship, the host red, the joiner blue, and two ticks on fires one of
                // its crew: only its own ship takes them.
                if(career && (written == 12 || written == 14) && refitted < written)
                {
                    foreach(var ship in game.Sim.Ships.Where(s => s.Metadata.PlayerIndex >= 0))
                    {
                        using var paint = PaintUpdateInfo.Alloc(ship);
                        using var fire = ShipUpdateInfo.Alloc(ship);
                        paint.SetRoofBaseColor(args[1] == "host-career" ? Color.Red : Color.Blue);
                        fire.CrewToHireOrFire = -1;
                        game.NetManager.EnqueueInput(written == 12 ? new MPUpdatePaintInput(paint) : new MPUpdateShipInput(fire, UpdateShipFlags.Build));
                    }
                    refitted = written;
                }
                // In Arena the joiner orders its ship out onto the perimeter (which lies 10 beyond the ships' start,
                // 40 from the centre), half a radius past it, so that a ship attacking it stays inside; once it loses
                // health there, the host orders its own ship to attack it.
                if(args[1] == "join-arena-end" && written == 10 && !turned)
                {
                    float radius = ((PvpSimModeManager)game.Sim.Mode).InitialPerimeter.Value.Radius;
                    Order(game, own => own.WorldCenter * ((radius + own.Parts.BoundingRadius / 2) / own.WorldCenter.Length));
                    turned = true;
                }
                if(args[1] == "host-arena-end" && !turned && game.Sim.Ships.FirstOrDefault(s => s.Metadata.PlayerIndex != game.LocalPlayerIndex) is { } enemy
                    && !((PvpSimModeManager)game.Sim.Mode).InitialPerimeter.Value.Contains(enemy.Physics.WorldBoundingCircle) && enemy.Parts.Any(p => p.Health < p.Rules.MaxHealth))
                {
                    Console.WriteLine("PLAYER outside lost health");
                    Order(game, _ => enemy.WorldCenter);
                    turned = true;
                }
                // The Arena joiner clicks Manual Respawn, confirms it and, its ships kept (Respawn), gets a new ship.
                if(args[1] == "join-arena-respawn" && written == 10 && !turned)
                {
                    var own = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == game.LocalPlayerIndex);
                    BootedGame.Click(BootedGame.Find(game.Gui.RootWidget, "ArenaMode/ManualRespawnTip"));
                    BootedGame.Click(BootedGame.RunFramesUntilTop<TwoButtonDialog>().Option1Button);
                    BootedGame.RunFramesUntil(() => game.Gui.RootWidget.GetChainedWidgets(true).OfType<Button>()
                        .Any(b => b.IsActive && b.IsInputActive && b.TextProvider is KeyString { Key: "ArenaMode/Respawn" }), "the Respawn button");
                    BootedGame.Click(BootedGame.Find(game.Gui.RootWidget, "ArenaMode/Respawn"));
                    BootedGame.RunFramesUntil(() => game.Sim.Ships.Any(s => s != own && s.Metadata.PlayerIndex == game.LocalPlayerIndex), "the respawned ship");
                    Console.WriteLine("PLAYER respawned");
                    turned = true;
                }
                if(args[1] == "join-end" && written == 10 && !turned)
                {
                    var card = game.Gui.ShipGui.ShipsCard;
                    BootedGame.Click(card.Menu);
                    BootedGame.Click(card.DestructButton);
                    BootedGame.Click(BootedGame.RunFramesUntilTop<TwoButtonDialog>().Option1Button);
                    turned = true;
                }
                if(args[1].EndsWith("-end") && !ended && game.Mode is PvpGameModeManager { IsBattleEnded: true } pvp)
                {
                    var label = game.Gui.RootWidget.Children.OfType<Label>().Single(l => pvp.Teams.Any(t => l.Text == Strings.FormatText("EliminationMode/WinnerFmt", pvp.GetTeamName(t).Text)));
                    Console.WriteLine($"PLAYER ended {game.Sim.Tick} {label.Text}");
                    if(arena)
                        Console.WriteLine("PLAYER points " + ((PointmatchSimModeManager)game.Sim.Mode).LocalPlayerScore);
                    ended = true;
                }
                // This player loses a ship on its own machine only, so its game goes out of sync.
                if(desync && written >= 20)
                {
                    game.Sim.Ships.Remove(game.Sim.Ships.First(), false, false);
                    desync = false;
                }
            }
            return 0;
        }

        /// <summary>
        /// Selects the player's ship (a click on it) and right-clicks at the point <paramref name="at"/> gives for it:
        /// a move there, or an attack on the ship there.
        /// </summary>
        private static void Order(GameRoot game, Func<Ship, Vector2> at)
        {
            var own = game.Sim.Ships.Single(s => s.Metadata.PlayerIndex == game.LocalPlayerIndex);
            var mouse = new PlayTests.SimMouse(game, null);
            if(!own.IsSelected)
                mouse.DragWorld(own.WorldCenter, own.WorldCenter);
            var point = at(own);
            mouse.DragWorld(point, point, InputButtonID.MouseRight);
        }

        /// <summary>
        /// Adds the lobby server on <paramref name="port"/> through the online lobby's "+", which connects to it.
        /// </summary>
        private static void AddServer(int port)
        {
            Click(BootedGame.RunFramesUntilTop<LobbyScreen>(), "+");
            var dialog = BootedGame.RunFramesUntilTop<CustomServerDialog>();
            var fields = dialog.RootWidget.GetChainedWidgets(true).OfType<TextEditField>().ToList();
            fields[0].Text = "local";
            fields[1].Text = "127.0.0.1";
            fields[2].Text = port.ToString();
            fields[3].Text = "lobbypw";
            Click(dialog, "Misc/Okay");
        }

        /// <summary>
        /// Adds a ship to the local player's slots: the built-in library's Starter ship.
        /// </summary>
        private static void AddShip(GameSetupScreen setup)
        {
            Click(setup, "GameSetupScreen/AddShip");
            var dialog = BootedGame.RunFramesUntilTop<ShipLibraryDialog>();
            Find<DropList<ShipFolderItem>>(dialog, d => true).ListBox.Children.First(f => f.LibraryParams == ShipLibrary.BuiltIn).IsSelected = true;
            ImageListItem ship = null;
            // A ship's item takes input once its icon and cost are read and the funds cover it.
            BootedGame.RunFramesUntil(() => (ship = dialog.RootWidget.GetChainedWidgets(true).OfType<ImageListItem>()
                .FirstOrDefault(i => i.ImageSprite.Texture != null && i.SelfInputActive && ((SavedShip)i.UserData).ShipName == "Starter")) != null, "the Starter ship");
            ship.IsSelected = true;
            Click(dialog, "ShipLibrary/Okay/Buy");
            BootedGame.RunFramesUntil(() => App.Director.PeekState() == setup && setup.LocalPlayer?.ShipCount == 1, "the ship set");
        }

        /// <summary>
        /// Picks the game the lobby lists and joins it, giving <paramref name="password"/> when asked.
        /// </summary>
        private static void Join(string password)
        {
            var lobby = BootedGame.RunFramesUntilTop<LobbyScreen>();
            ListItem game = null;
            BootedGame.RunFramesUntil(() => (game = lobby.RootWidget.GetChainedWidgets(true).OfType<ListItem>().FirstOrDefault(i => i.UserData is LobbyGameInfo)) != null, "a listed game");
            game.IsSelected = true;
            Click(lobby, "LobbyScreen/JoinGame");
            var dialog = BootedGame.RunFramesUntilTop<TwoButtonTextEntryDialog>();
            dialog.TextEditField.Text = password;
            BootedGame.Click(dialog.Option1Button);
        }

        private static T Find<T>(AppState state, Func<T, bool> match) where T : Widget =>
            ((GuiRoot)state).RootWidget.GetChainedWidgets(true).OfType<T>().First(match);

        /// <summary>
        /// Clicks the button labelled with the string <paramref name="label"/> (its key), or showing the text
        /// <paramref name="label"/>, once the state shows it taking input.
        /// </summary>
        private static void Click(AppState state, string label)
        {
            Button button = null;
            BootedGame.RunFramesUntil(() => (button = ((GuiRoot)state).RootWidget.GetChainedWidgets(true).OfType<Button>()
                .FirstOrDefault(b => b.IsActive && b.IsInputActive && (b.TextProvider is KeyString key && key.Key == label || b.Text == label))) != null, label);
            BootedGame.Click(button);
        }
    }
}
